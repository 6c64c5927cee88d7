// Stand-in, not the real Genesis websupervisor API: login, the call and agent trackers over the
// rows that it is started with, and logout. Each row carries its time in "stamp".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ZalreTia.StandIns
{
    public class WebsupervisorStandIn : StandInServer
    {
        private readonly string _appId;
        private readonly string _secret;
        private readonly List<JObject> _callTracker;
        private readonly List<JObject> _agentTracker;

        public WebsupervisorStandIn(int port, string appId, string secret, List<JObject> callTracker, List<JObject> agentTracker) : base(port)
        {
            this._appId = appId;
            this._secret = secret;
            this._callTracker = callTracker;
            this._agentTracker = agentTracker;
        }

        protected override (HttpStatusCode Status, object Body) Handle(string method, string path, NameValueCollection headers, NameValueCollection query, string body)
        {
            if (method == "POST" && path == "Authenticate/Login")
            {
                string token = this.Login(body, "appId", this._appId, "secret", this._secret);
                if (token == null)
                {
                    return (HttpStatusCode.Unauthorized, null);
                }
                return (HttpStatusCode.OK, new { loggedIn = true, serverTime = DateTime.Now.ToString("s"), timeZone = TimeZoneInfo.Local.Id, token });
            }

            string sessionToken = headers["is_token"];
            if (!this.IsLive(sessionToken))
            {
                return (HttpStatusCode.Unauthorized, null);
            }

            if (method == "POST" && (path == "System/CallTracker" || path == "System/AgentTracker"))
            {
                JObject range = JObject.Parse(body);
                DateTime start = (DateTime)range["start"];
                DateTime end = (DateTime)range["end"];
                var rows = path == "System/CallTracker" ? this._callTracker : this._agentTracker;
                return (HttpStatusCode.OK, new { item1 = rows.Where(r => (DateTime)r["stamp"] >= start && (DateTime)r["stamp"] < end), item2 = false });
            }
            if (method == "GET" && path == "Authenticate/Logout")
            {
                this.Logout(sessionToken);
                return (HttpStatusCode.OK, null);
            }

            return (HttpStatusCode.NotFound, null);
        }
    }
}
