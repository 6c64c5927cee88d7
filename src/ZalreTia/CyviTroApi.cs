/*
 * Wraps the CyviTro REST service over one HttpClient that CreateHttpClient sets up with a base
 * address, a bearer token and a customer-schema header, and that every other method then uses.
 * GetImportConfig reads the import state for a switch as JSON. Each Save method serializes a batch
 * to UTF-8 JSON, POSTs it to a relative endpoint and reports a 2xx status as success, printing the
 * payload it sent when the call fails. The calls and agent-event savers first set each timestamp's
 * DateTimeKind to Unspecified, which changes the caller's objects in place. Program calls Logout
 * after all uploads have finished.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ZalreTia
{
    /// <summary>
    /// Thin wrapper over the CyviTro REST endpoints. Every method that uploads returns true only on
    /// a 2xx status code.
    /// </summary>
    static class CyviTroApi
    {
        /// <summary>
        /// Puts the token and the schema in DefaultRequestHeaders, so every request sent through
        /// this client carries them without any setup per call. Request paths are resolved against
        /// baseAddress.
        /// </summary>
        public static HttpClient CreateHttpClient(Uri baseAddress, string customerSchema, string accessToken)
        {
            HttpClient httpClient = new HttpClient
            {
                BaseAddress = baseAddress,
            };

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // When a request returns 403, WriteInfoMessageOnError points the user at this value.
            httpClient.DefaultRequestHeaders.Add("dn-customer-schema", customerSchema);

            return httpClient;
        }

        /// <summary>
        /// Returns null after a non-2xx status, which it logs, or when the body deserializes to
        /// null, so callers must handle null. For example, switchId 3 requests "import-config/3".
        /// </summary>
        public static async Task<ImportConfig> GetImportConfig(HttpClient client, short switchId)
        {
            string requestUri = $"import-config/{switchId}";
            HttpResponseMessage response = await client.GetAsync(requestUri);

            if (!response.IsSuccessStatusCode)
            {
                WriteInfoMessageOnError(requestUri, response);
                return null;
            }

            string contentString = await response.Content.ReadAsStringAsync();

            // Json.NET throws on malformed JSON instead of returning null, so the null check below
            // catches only bodies such as a literal null.
            ImportConfig importConfig = JsonConvert.DeserializeObject<ImportConfig>(contentString);
            if (importConfig == null)
            {
                Console.WriteLine($"Deserialization of import config failed: {contentString}");
            }

            return importConfig;
        }

        /// <summary>
        /// A failed status is ignored without a message, so logging out never changes the caller's
        /// result.
        /// </summary>
        public static async Task Logout(HttpClient client)
        {
            HttpResponseMessage response = await client.DeleteAsync("session");
            if (response.IsSuccessStatusCode)
            {
                Console.WriteLine("Logged out from cyviTro");
            }
        }  

        public static async Task<bool> SaveGenesisAgentTracker(HttpClient httpClient, List<object> list, short switchId)
        {
            return await SaveGenesisTracker(httpClient, "genesis-agent-tracker", list, switchId);
        }

        public static async Task<bool> SaveGenesisCallTracker(HttpClient httpClient, List<object> list, short switchId)
        {
            return await SaveGenesisTracker(httpClient, "genesis-call-tracker", list, switchId);
        }

        /// <summary>
        /// Used by both tracker savers, which differ only in the endpoint. The list is not sent
        /// bare: it is wrapped together with the switch id in a PostGenesisCalls body.
        /// </summary>
        private static async Task<bool> SaveGenesisTracker(HttpClient httpClient, string endpoint, List<object> list, short switchId)
        {
            PostGenesisCalls postCalls = new PostGenesisCalls
            {
                list = list,
                switchId = switchId
            };

            string json = JsonConvert.SerializeObject(postCalls);
            StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
            var callsResponse = await httpClient.PostAsync(endpoint, httpContent);
            var ok = callsResponse.IsSuccessStatusCode;
            if (!ok)
            {
                Console.WriteLine($"Error saving {json}. Respone: {callsResponse}");
                Console.WriteLine($"Failed to save to {endpoint}");
            }
            return ok;
        }

        /// <summary>
        /// generateTextId is passed through in the request body. Program sets it to true only for
        /// date-based imports.
        /// </summary>
        public static async Task<bool> SaveCallsAsync(HttpClient httpClient, List<Calls> calls, short switchId, bool generateTextId = false)
        {
            foreach (var call in calls)
            {
                // SpecifyKind keeps the clock value and drops only the Local or Utc marker, so
                // Json.NET writes the time with no offset. The objects in the caller's list are
                // modified.
                call.timestamp = DateTime.SpecifyKind(call.timestamp, DateTimeKind.Unspecified);
            }

            PostCalls postCalls = new PostCalls
            {
                generateTextId = generateTextId,
                switchId = switchId,
                calls = calls
            };

            string json = JsonConvert.SerializeObject(postCalls);
            StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
            var callsResponse = await httpClient.PostAsync("calls", httpContent);
            var ok = callsResponse.IsSuccessStatusCode;
            if (!ok)
            {
                Console.WriteLine($"Error saving {json}. Respone: {callsResponse}");
                Console.WriteLine($"Failed to save calls");
            }
            return ok;
        }


        public static async Task<bool> SaveAgentEventsAsync(HttpClient httpClient, List<AgentEvent> agentEvents, short switchId)
        {
            foreach (var agentEvent in agentEvents)
            {
                agentEvent.timestamp = DateTime.SpecifyKind(agentEvent.timestamp, DateTimeKind.Unspecified);
            }

            // Unlike calls, agent events are sent as a bare JSON array, and the switch id travels
            // in the query string.
            string json = JsonConvert.SerializeObject(agentEvents);
            StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");
            var callsResponse = await httpClient.PostAsync($"agent-event?switchId={switchId}", httpContent);
            var ok = callsResponse.IsSuccessStatusCode;

            if (!ok)
            {
                Console.WriteLine($"Error saving {json}. Respone: {callsResponse}");
                Console.WriteLine("Failed to save agent events");
            }
            return ok;
        }

        /// <summary>
        /// Called only by GetImportConfig.
        /// </summary>
        static void WriteInfoMessageOnError(string requestUri, HttpResponseMessage response)
        {
            Console.WriteLine($"The call to {requestUri} failed: {response.StatusCode}");
            if(response.StatusCode == HttpStatusCode.Forbidden)
            {
                Console.WriteLine($"Is the \"customerSchema\" value entered correctly?");
            }
        }
    }
}
