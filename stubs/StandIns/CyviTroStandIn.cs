// Stand-in, not the real CyviTro REST API: the endpoints that ZalreTia calls, with its user, its
// customer schema and what it is sent kept in memory for each switch.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalreTia.StandIns
{
    public class CyviTroStandIn : StandInServer
    {
        private readonly string _email;
        private readonly string _password;
        private readonly string _schema;

        /// <summary>
        /// What each switch has stored: calls by callid or text id, agent events by agent, kind and
        /// timestamp, tracker rows once each.
        /// </summary>
        private readonly Dictionary<short, SwitchStore> _switches = new Dictionary<short, SwitchStore>();

        /// <summary>
        /// How many rows each endpoint was sent, in the order they came.
        /// </summary>
        public readonly List<(string Endpoint, int Rows)> Posts = new List<(string, int)>();

        /// <summary>
        /// An endpoint that a test has the stand-in refuse with 500, or null.
        /// </summary>
        public string Refused;

        public CyviTroStandIn(int port, string email, string password, string schema) : base(port)
        {
            this._email = email;
            this._password = password;
            this._schema = schema;
        }

        public SwitchStore Switch(short switchId)
        {
            if (!this._switches.TryGetValue(switchId, out SwitchStore store))
            {
                store = new SwitchStore();
                this._switches.Add(switchId, store);
            }
            return store;
        }

        protected override (HttpStatusCode Status, object Body) Handle(string method, string path, NameValueCollection headers, NameValueCollection query, string body)
        {
            if (method == "POST" && path == "authentication/user")
            {
                string token = this.Login(body, "email", this._email, "password", this._password);
                if (token == null)
                {
                    return (HttpStatusCode.Unauthorized, null);
                }
                return (HttpStatusCode.Created, new { accessToken = token });
            }

            string authorization = headers["Authorization"] ?? "";
            string bearer = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
            if (!this.IsLive(bearer))
            {
                return (HttpStatusCode.Unauthorized, null);
            }
            if (headers["dn-customer-schema"] != this._schema)
            {
                return (HttpStatusCode.Forbidden, null);
            }
            if (path == this.Refused)
            {
                return (HttpStatusCode.InternalServerError, null);
            }

            if (method == "GET" && path.StartsWith("import-config/"))
            {
                return (HttpStatusCode.OK, this.Switch(short.Parse(path.Substring(14))).GetImportConfig());
            }
            if (method == "POST" && path == "calls")
            {
                JObject postCalls = JObject.Parse(body);
                SwitchStore store = this.Switch((short)postCalls["switchId"]);
                bool generateTextId = (bool?)postCalls["generateTextId"] == true;
                foreach (JObject call in postCalls["calls"])
                {
                    string key = generateTextId
                        ? $"{(DateTime)call["timestamp"]:s}|{call["tag1"]}|{call["tag2"]}|{call["tag3"]}"
                        : ((int)call["callid"]).ToString();
                    store.Calls[key] = call;
                }
                return this.Stored("calls", postCalls["calls"].Count());
            }
            if (method == "POST" && path == "agent-event")
            {
                SwitchStore store = this.Switch(short.Parse(query["switchId"]));
                JArray agentEvents = JArray.Parse(body);
                foreach (JObject agentEvent in agentEvents)
                {
                    store.AgentEvents[$"{agentEvent["employeeSwitchId"]}|{agentEvent["kind"]}|{(DateTime)agentEvent["timestamp"]:O}"] = agentEvent;
                }
                return this.Stored("agent-event", agentEvents.Count);
            }
            if (method == "POST" && (path == "genesis-call-tracker" || path == "genesis-agent-tracker"))
            {
                JObject postGenesisCalls = JObject.Parse(body);
                SwitchStore store = this.Switch((short)postGenesisCalls["switchId"]);
                var rows = path == "genesis-call-tracker" ? store.CallTracker : store.AgentTracker;
                foreach (JObject row in postGenesisCalls["list"])
                {
                    rows[row.ToString(Formatting.None)] = row;
                }
                return this.Stored(path, postGenesisCalls["list"].Count());
            }
            if (method == "DELETE" && path == "session")
            {
                this.Logout(bearer);
                return (HttpStatusCode.NoContent, null);
            }

            return (HttpStatusCode.NotFound, null);
        }

        private (HttpStatusCode, object) Stored(string endpoint, int rows)
        {
            this.Posts.Add((endpoint, rows));
            Console.WriteLine($"Stored {rows} rows sent to {endpoint}");
            return (HttpStatusCode.Created, null);
        }

        public class SwitchStore
        {
            public readonly Dictionary<string, JObject> Calls = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> AgentEvents = new Dictionary<string, JObject>();

            /// <summary>
            /// Websupervisor tracker rows, each kept once, with their time in "stamp".
            /// </summary>
            public readonly Dictionary<string, JObject> CallTracker = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> AgentTracker = new Dictionary<string, JObject>();

            /// <summary>
            /// A part is null while nothing of it is stored.
            /// </summary>
            public object GetImportConfig()
            {
                DateTime? lastCall = this.Calls.Values.Select(c => (DateTime?)c["timestamp"])
                    .Concat(this.CallTracker.Values.Select(r => (DateTime?)r["stamp"])).Max();
                DateTime? lastAgentEvent = this.AgentEvents.Values.Select(e => (DateTime?)e["timestamp"])
                    .Concat(this.AgentTracker.Values.Select(r => (DateTime?)r["stamp"])).Max();
                return new
                {
                    calls = lastCall == null ? null : new
                    {
                        lastId = this.Calls.Values.Max(c => (int?)c["callid"]),
                        lastTime = lastCall,
                        lastTimeLocal = lastCall
                    },
                    agentEvents = lastAgentEvent == null ? null : new
                    {
                        lastTime = lastAgentEvent,
                        lastTimeLocal = lastAgentEvent
                    }
                };
            }
        }
    }
}
