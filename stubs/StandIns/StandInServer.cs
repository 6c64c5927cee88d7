// Stand-in, not the real host: the small HttpListener server on 127.0.0.1 that the CyviTro and
// websupervisor stand-ins share. It serves one request at a time.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalreTia.StandIns
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();

        /// <summary>
        /// Base address with a trailing slash, for example "http://127.0.0.1:5080/".
        /// </summary>
        public readonly string Address;

        /// <summary>
        /// Port 0 takes a free port.
        /// </summary>
        protected StandInServer(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            this.Address = $"http://127.0.0.1:{port}/";
            this._listener.Prefixes.Add(this.Address);
            this._listener.Start();
            Task.Run(this.Serve);
        }

        /// <summary>
        /// Answers one request: its status code and the body that is sent as JSON, none when null.
        /// </summary>
        protected abstract (HttpStatusCode Status, object Body) Handle(string method, string path, NameValueCollection headers, NameValueCollection query, string body);

        /// <summary>
        /// Opens a session: a new token when both fields of the login body hold the expected
        /// values, otherwise null.
        /// </summary>
        protected string Login(string body, string nameField, string name, string secretField, string secret)
        {
            JObject login = JObject.Parse(body);
            if ((string)login[nameField] != name || (string)login[secretField] != secret)
            {
                return null;
            }

            string token = Guid.NewGuid().ToString("N");
            this._tokens.Add(token);
            return token;
        }

        protected bool IsLive(string token) => token != null && this._tokens.Contains(token);

        protected void Logout(string token) => this._tokens.Remove(token);

        private async Task Serve()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this._listener.GetContextAsync();
                }
                catch (Exception) when (!this._listener.IsListening)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                (HttpStatusCode status, object answer) = (HttpStatusCode.InternalServerError, null);
                try
                {
                    (status, answer) = this.Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/'),
                        context.Request.Headers, context.Request.QueryString, body);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}: {(int)status}");
                context.Response.StatusCode = (int)status;
                if (answer != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                context.Response.Close();
            }
        }

        public void Dispose() => this._listener.Close();
    }
}
