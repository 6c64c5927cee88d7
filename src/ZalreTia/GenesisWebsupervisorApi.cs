/*
 * A client for a JSON web API. A static login trades the configured credentials for a token, and
 * an instance built from that token sends it as the is_token header on every request. The tracker
 * methods post a start/end window and read the reply, and logout is a GET on the same client.
 * Calls go Login, constructor, tracker requests, Logout, then Dispose, since Dispose releases the
 * HttpClient that Logout uses. Failed responses are printed and yield null instead of throwing.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZalreTia
{
    internal class GenesisWebsupervisorApi : IDisposable
    {
        private readonly HttpClient _httpClient;
        
        /// <summary>
        /// Relative endpoint paths resolve against BaseAdress, so a base with a path segment needs
        /// a trailing slash or its last segment is replaced. A null BaseAdress makes the Uri
        /// constructor throw.
        /// </summary>
        public GenesisWebsupervisorApi(SourceApiConfig sourceApiConfig, LoginModel loginModel)
        {
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri(sourceApiConfig.BaseAdress)
            };
            _httpClient.DefaultRequestHeaders.Add("is_token", loginModel.token);
        }

        /// <summary>
        /// Uses its own short-lived client and sends Username and Password as appId and secret in
        /// the JSON body. A non-success status returns null; network errors and invalid JSON still
        /// throw.
        /// </summary>
        public static async Task<LoginModel> Login(SourceApiConfig sourceApiConfig)
        {
            using HttpClient client = new HttpClient()
            {
                BaseAddress = new Uri(sourceApiConfig.BaseAdress),
            };
            var apiLoginModel = new APILoginModel()
            {
                appId = sourceApiConfig.Username,
                secret = sourceApiConfig.Password
            };

            var json = JsonConvert.SerializeObject(apiLoginModel);
            var httpContent = new StringContent(
                json,
                Encoding.UTF8,
                "application/json"
            );

            using var response = await client.PostAsync("Authenticate/Login", httpContent);

            if (response.IsSuccessStatusCode)
            {
                var contentString = await response.Content.ReadAsStringAsync();
                var loginModel = JsonConvert.DeserializeObject<LoginModel>(contentString);
                return loginModel;
            }
            else
            {
                Console.WriteLine($"Login to {sourceApiConfig.BaseAdress} failed. Response: {response}");
                return null;
            }

        }

        public async Task<TrackerListBooleanTuple> GetAgentTracker(DateTime start, DateTime finish)
        {
            return await GetTrackerData(start, finish, "System/AgentTracker");
        }

        public async Task<TrackerListBooleanTuple> GetCallTracker(DateTime start, DateTime finish)
        {
            return await GetTrackerData(start, finish, "System/CallTracker");
        }

        /// <summary>
        /// Both bounds use the sortable "s" pattern (year-month-day, T, hour:minute:second) with no
        /// fraction or offset, so the server gets the DateTime as given, whatever its Kind. A
        /// non-success status returns null.
        /// </summary>
        private async Task<TrackerListBooleanTuple> GetTrackerData(DateTime start, DateTime finish, string endpoint)
        {
            TrackerPostBody body = new TrackerPostBody()
            {
                start = start.ToString("s", CultureInfo.InvariantCulture),
                end = finish.ToString("s", CultureInfo.InvariantCulture)
            };

            var json = JsonConvert.SerializeObject(body);
            var httpContent = new StringContent(
                json,
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync(endpoint, httpContent);

            if (response.IsSuccessStatusCode)
            {
                var contentString = await response.Content.ReadAsStringAsync();
                var trackerListTuple = JsonConvert.DeserializeObject<TrackerListBooleanTuple>(contentString);
                return trackerListTuple;
            } else
            {
                Console.WriteLine($"Failed to call {endpoint}. Response: {response}");
                return null;
             }
        }

        public async Task Logout()
        {
            var response = await _httpClient.GetAsync("Authenticate/Logout");
            if (response.IsSuccessStatusCode)
            {
                Console.WriteLine("Logged out from websupervisor");
            }
            else
            {
                Console.WriteLine($"Failed to log out. Response: {response}");
            }
        }

        public void Dispose() => _httpClient.Dispose();
    }

}
