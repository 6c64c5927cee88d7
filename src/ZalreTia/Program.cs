/*
 * Runs one import pass. It reads and checks the app settings, picks either the Genesis
 * web-supervisor API or a SQL/ODBC source, and logs in to CyviTro to get a bearer token. It then
 * uploads calls and agent events, window by window or batch by batch. The resume point comes from
 * the server's import config for the switch; when the config has no entry, the run starts
 * initialImportDays back. Any upload failure returns 1 at once, so later windows are left for the
 * next run, and the configured delay follows each successful upload.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;

using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalreTia
{
    /// <summary>
    /// Console entry point that validates configuration, logs in to the CyviTro service and uploads
    /// calls and agent events. Exit code 0 means success or nothing enabled, 1 means a
    /// configuration, HTTP or upload failure.
    /// </summary>
    internal class Program
    {
        static async Task<int> Main(string[] args)
        {
            Console.WriteLine("Version: {0}", typeof(Program).Assembly.GetName().Version);

            DBConnectionKind connectionKind = Config.GetDBConnectionKind();
            if (connectionKind == DBConnectionKind.Invalid)
            {
                return 1;
            }

            string baseAddress = ConfigurationManager.AppSettings["CyviTroApiAddress"];

            string userEmail = ConfigurationManager.AppSettings["userName"];
            string userPwd = ConfigurationManager.AppSettings["password"];
            string customerSchema = ConfigurationManager.AppSettings["customerSchema"];

            int initialImportDays = Config.GetInitialImportDays();

            string importCallsString = ConfigurationManager.AppSettings["importCalls"];
            string importAgentEventsString = ConfigurationManager.AppSettings["importAgentEvents"];

            // switchId is 1 when the setting is missing or blank. A value outside the range of
            // short, such as 40000, fails TryParse and exits with 1.
            short switchId = 1;
            string switchIdString = ConfigurationManager.AppSettings["switchId"];
            if (!string.IsNullOrWhiteSpace(switchIdString))
            {
                if (!short.TryParse(switchIdString , out switchId))
                {
                    Console.WriteLine("SwitchId must be a short integer.");
                    return 1;
                }
            }

            // A missing setting means true. bool.TryParse accepts "true" or "false" in any case
            // and with surrounding whitespace; any other value exits with 1.
            bool importCalls = true;
            if (importCallsString != null)
            {
                if(!bool.TryParse(importCallsString, out importCalls))
                {
                    Console.WriteLine("Invalid value for \"importCalls\"");
                    return 1;
                }
            }
            bool importAgentEvents = true;
            if (importAgentEventsString != null)
            {
                if(!bool.TryParse(importAgentEventsString, out importAgentEvents))
                {
                    Console.WriteLine("Invalid value for \"importAgentEvents\"");
                    return 1;
                }
            }

            SourceApiConfig sourceApiConfig = null;
            CallcenterData callcenterData = null;

            if (connectionKind == DBConnectionKind.GenesisApi)
            {
                // The three source API settings are checked before any network call, so a bad
                // configuration fails before login.
                sourceApiConfig = new SourceApiConfig();

                if (string.IsNullOrWhiteSpace(sourceApiConfig.BaseAdress))
                {
                    Console.WriteLine("sourceBaseAddress is missing");
                    return 1;
                }

                if (string.IsNullOrWhiteSpace(sourceApiConfig.Username))
                {
                    Console.WriteLine("sourceUsername is missing");
                    return 1;
                }

                if (string.IsNullOrWhiteSpace(sourceApiConfig.Password))
                {
                    Console.WriteLine("sourcePassword is missing");
                    return 1;
                }
            }
            else
            {
                string connectionString = ConfigurationManager.AppSettings["sourceConnectionString"];

                // Only null is rejected here; an empty connection string passes this check.
                if (connectionString == null)
                {
                    Console.WriteLine("ConnectionString is missing");
                    return 1;
                }

                int sqlCommandTimeout = Config.GetSqlCommandTimeout();
                SqlQueries sqlQueries = Config.GetSqlQueries();

                // A null query set exits with 1, and no message is printed here.
                if (sqlQueries == null)
                {
                    return 1;
                }       

                if (importCalls)
                {
                    // A date query takes precedence. When CallsByDateQuery is set, the id-based
                    // queries are not required, which matches the choice made at import time
                    // below.
                    if (!string.IsNullOrWhiteSpace(sqlQueries.CallsByDateQuery))
                    {
                        Console.WriteLine("Configured to import calls by date");
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(sqlQueries.CallsQuery))
                        {
                            Console.WriteLine("Missing query to import calls. Define query in: \"callsQuery\"");
                            return 1;
                        }

                        if (string.IsNullOrWhiteSpace(sqlQueries.CallsMinIDQuery))
                        {
                            Console.WriteLine("Missing query to get min id of calls. Define query in: \"callsMinID\"");
                            return 1;
                        }
                    }
                }

                if (importAgentEvents)
                {
                    if (string.IsNullOrWhiteSpace(sqlQueries.AgentEventsQuery))
                    {
                        Console.WriteLine("Missing query to get agent events. Define query in: \"agentEventsQuery\"");
                        return 1;
                    }
                }

                callcenterData = new CallcenterData(connectionKind, connectionString, sqlCommandTimeout, sqlQueries);
            }

            // delay is passed to Task.Delay in milliseconds; the interval is used with AddHours,
            // so it is in hours.
            int delay = Config.GetDelay();
            double callsByDateInterval = Config.GetCallByDateInterval();

            if (importCalls)
            {
                Console.WriteLine("Configured to import calls");
            }

            if (importAgentEvents)
            {
                Console.WriteLine("Configured to import agent events");
            }

            // Turning off both imports is not treated as an error: the run exits with 0 before any
            // login.
            if (!importCalls && !importAgentEvents)
            {
                Console.WriteLine("Set either \"importCalls\" or \"importAgentEvents\" to true");
                return 0;
            }

            // Checked after the source checks, so a missing source setting is reported before
            // missing CyviTro credentials.
            if (userEmail == null || userPwd == null || customerSchema == null || baseAddress == null)
            {
                Console.WriteLine("Configuration is missing");
                return 1;
            }

            try
            {
                string strategy = "local";

                using HttpClient client = new HttpClient
                {
                    BaseAddress = new Uri(baseAddress)
                };

                // The unauthenticated client is used only to POST these credentials to
                // authentication/user.
                UserLogin authenticationBody = new UserLogin
                {
                    strategy = strategy,
                    email = userEmail,
                    password = userPwd
                };

                StringContent userStringContent = new StringContent(JsonConvert.SerializeObject(authenticationBody), Encoding.UTF8,
                                "application/json");
                using var userAuthenticRequest =
                            await client.PostAsync("authentication/user", userStringContent);

                if (!userAuthenticRequest.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Failed to login to CyviTro with username: '{userEmail}'.\nResponse was: {userAuthenticRequest.StatusCode}");
                    return 1;
                }

                // The body must be a JSON object with an accessToken property. If the property is
                // missing, the indexer yields null, ToString throws, and the catch below returns
                // 1.
                string userToken = await userAuthenticRequest.Content.ReadAsStringAsync();
                JObject json = JObject.Parse(userToken);
                string accessToken = json["accessToken"].ToString();

                // Use authenticated http client
                using (var authenticatedHttpClient = CyviTroApi.CreateHttpClient(client.BaseAddress, customerSchema, accessToken))
                {
                    // importConfig holds the resume state for this switch: lastTimeLocal, lastTime
                    // and lastId for calls, and times for agent events.
                    var importConfig = await CyviTroApi.GetImportConfig(authenticatedHttpClient, switchId);

                    if (connectionKind == DBConnectionKind.GenesisApi)
                    {
                        LoginModel loginModel = await GenesisWebsupervisorApi.Login(sourceApiConfig);
                        if (loginModel != null)
                        {
                            // Later windows are fetched only while their end lies more than two
                            // minutes before this moment. Because the loops are do-while, the
                            // first window is fetched even when it ends later than that.
                            DateTime endTime = DateTime.Now.AddMinutes(-2);
                            using (GenesisWebsupervisorApi genesisApi = new GenesisWebsupervisorApi(sourceApiConfig, loginModel))
                            {
                                if (importCalls)
                                {
                                    // Resumes at the last imported local time, or at midnight
                                    // initialImportDays ago. For example, with a 6-hour interval
                                    // and a start of 00:00, the windows are 00:00–06:00, then
                                    // 06:00–12:00, and so on.
                                    DateTime start = importConfig.calls != null ? importConfig.calls.lastTimeLocal : DateTime.Today.AddDays(-initialImportDays);
                                    DateTime finish = start.AddHours(callsByDateInterval);
                                    do
                                    {
                                        var trackerData = await genesisApi.GetCallTracker(start, finish);
                                        // A failed tracker upload ends the run, so its window is
                                        // sent again by the next run.
                                        if (!await CyviTroApi.SaveGenesisCallTracker(authenticatedHttpClient, trackerData.item1, switchId))
                                        {
                                            return 1;
                                        }
                                        Console.WriteLine($"Imported calls between {start} and {finish}");
                                        await Task.Delay(delay);
                                        start = finish;
                                        finish = start.AddHours(callsByDateInterval);
                                    }
                                    while (finish < endTime);
                                }

                                // Agent events use the same window size, callsByDateInterval, as
                                // calls.
                                if (importAgentEvents)
                                {
                                    DateTime start = importConfig.agentEvents != null ? importConfig.agentEvents.lastTimeLocal : DateTime.Today.AddDays(-initialImportDays);
                                    DateTime finish = start.AddHours(callsByDateInterval);
                                    do
                                    {
                                        var trackerData = await genesisApi.GetAgentTracker(start, finish);
                                        if (!await CyviTroApi.SaveGenesisAgentTracker(authenticatedHttpClient, trackerData.item1, switchId))
                                        {
                                            return 1;
                                        }
                                        Console.WriteLine($"Imported agent events between {start} and {finish}");
                                        await Task.Delay(delay);
                                        start = finish;
                                        finish = start.AddHours(callsByDateInterval);
                                    }
                                    while (finish < endTime);
                                }

                                // Reached only when both loops finish. An early return skips this
                                // logout, though the using block still disposes genesisApi.
                                await genesisApi.Logout();
                            }
                        }
                        else
                        {
                            // Returning here also skips the CyviTro logout below.
                            return 1;
                        }
                    }
                    else
                    {

                        if (importCalls)
                        {
                            int errorCode;
                            if(!string.IsNullOrWhiteSpace(callcenterData.SqlQueries.CallsByDateQuery))
                            {
                                errorCode = await ImportByCallsByDate(importConfig, callcenterData, initialImportDays, authenticatedHttpClient, switchId, callsByDateInterval, delay);
                            }
                            else
                            {
                                errorCode = await ImportByCallsById(importConfig, callcenterData, initialImportDays, authenticatedHttpClient, switchId, delay);
                            }

                            if (errorCode != 0)
                            {
                                return errorCode;
                            }
                        }

                        if (importAgentEvents)
                        {
                            // With a config entry, reading starts one day before lastTime, so up
                            // to a day of events is fetched again. Without one, it starts
                            // initialImportDays before the current time, not at midnight.
                            DateTime minDt = importConfig.agentEvents != null ? importConfig.agentEvents.lastTime.AddDays(-1) : DateTime.Now.AddDays(-initialImportDays);
                            int sum = 0;

                            do
                            {
                                // Each query covers two days, and the loop runs until the window
                                // start reaches now. For example, a start three days ago gives the
                                // windows −3 to −1 days and −1 to +1 days.
                                var maxDt = minDt.AddDays(2);
                                var agentEvents = callcenterData.GetAgentEvents(minDt, maxDt);
                                if (agentEvents == null)
                                {
                                    return 1;
                                }
                                List<AgentEvent> batch = new List<AgentEvent>();
                                foreach (var agentEvent in agentEvents)
                                {
                                    batch.Add(agentEvent);
                                    // The test is > 1000, so each full batch holds 1001 events;
                                    // whatever remains is sent after the loop.
                                    if (batch.Count > 1000)
                                    {
                                        var ok = await CyviTroApi.SaveAgentEventsAsync(authenticatedHttpClient, batch, switchId);
                                        if (ok)
                                        {
                                            // sum counts only events the server accepted.
                                            sum += batch.Count;
                                            batch.Clear();
                                            await Task.Delay(delay);
                                        }
                                        else
                                        {
                                            return 1;
                                        }
                                    }
                                }

                                if (batch.Count > 0)
                                {
                                    var ok = await CyviTroApi.SaveAgentEventsAsync(authenticatedHttpClient, batch, switchId);
                                    if (ok)
                                    {
                                        sum += batch.Count;
                                        await Task.Delay(delay);
                                    }
                                    else
                                    {
                                        return 1;
                                    }
                                }

                                minDt = maxDt;
                            }
                            while (minDt < DateTime.Now);

                            Console.WriteLine($"Total count of uploaded agent events: {sum}");
                        }
                    }

                    // Runs only when no early return happened inside the block.
                    await CyviTroApi.Logout(authenticatedHttpClient);
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from parsing, HTTP or the source, is printed and gives
                // exit code 1.
                Console.WriteLine(ex.ToString());
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Pages calls by increasing id. The start is lastId, or else the minimum id after
        /// lastTime, or else after midnight initialImportDays ago. Each page's last id becomes the
        /// next lower bound. A page of at least CallsLimit rows means more may follow: 500 rows
        /// leads to another query, while 499 ends the loop.
        /// </summary>
        private static async Task<int> ImportByCallsById(ImportConfig importConfig, CallcenterData callcenterData, int initialImportDays, HttpClient authenticatedHttpClient, short switchId, int delay)
        {
            int minId;
            if (importConfig.calls != null)
            {
                if (importConfig.calls.lastId != null)
                    minId = importConfig.calls.lastId.Value;
                else
                {
                    minId = callcenterData.GetMinID(importConfig.calls.lastTime);
                }
            }
            else
                minId = callcenterData.GetMinID(DateTime.Today.AddDays(-initialImportDays));

            Console.WriteLine($"Importing calls with id larger than {minId}");

            bool hasMoreCalls;
            do
            {
                var listOfCalls = callcenterData.GetCalls(minId);
                hasMoreCalls = listOfCalls.Count >= SqlQueries.CallsLimit;
                if (listOfCalls.Count > 0)
                {
                    // Depends on each page being sorted by id, as the built-in queries' ORDER BY
                    // ensures. callid must not be null here.
                    minId = listOfCalls[listOfCalls.Count - 1].callid.Value;
                    // minId moves forward before the upload, but a failed upload returns 1, so the
                    // moved value is never used.
                    bool ok = await CyviTroApi.SaveCallsAsync(authenticatedHttpClient, listOfCalls, switchId);
                    if (ok)
                    {
                        Console.WriteLine($"{listOfCalls.Count} calls saved");
                        await Task.Delay(delay);
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    break;
                }
            }
            while (hasMoreCalls);
            return 0;
        }

        /// <summary>
        /// Walks fixed windows of callsByDateInterval hours from the resume time and uploads each
        /// non-empty window with generateTextId set; empty windows get no upload and no delay. For
        /// example, with a 1-hour interval, a start of 08:00 and a current time of 10:20, until is
        /// 09:50. The 08:00–09:00 window is fetched, then maxDt becomes 10:00, which is not before
        /// 09:50, so 09:00–10:00 is left for the next run.
        /// </summary>
        private static async Task<int> ImportByCallsByDate(ImportConfig importConfig, CallcenterData callcenterData, int initialImportDays, HttpClient authenticatedHttpClient, short switchId, double callsByDateInterval, int delay)
        {
            // The default start is given Unspecified kind to match the timestamps sent to the
            // server.
            DateTime minDt = importConfig.calls != null ?
                importConfig.calls.lastTimeLocal : DateTime.SpecifyKind(DateTime.Today.AddDays(-initialImportDays), DateTimeKind.Unspecified);

            Console.WriteLine($"Importing calls from {minDt}");
            DateTime until = DateTime.Now.AddMinutes(-30);
            DateTime maxDt = minDt.AddHours(callsByDateInterval);           
            do
            {
                var listOfCalls = callcenterData.GetCallsByDate(minDt, maxDt);
                if (listOfCalls.Count > 0)
                {
                    bool ok = await CyviTroApi.SaveCallsAsync(authenticatedHttpClient, listOfCalls, switchId, true);
                    if (ok)
                    {
                        Console.WriteLine($"{listOfCalls.Count} calls saved");
                        await Task.Delay(delay);
                    }
                    else
                    {
                        return 1;
                    }
                }
                minDt = maxDt;
                maxDt = minDt.AddHours(callsByDateInterval);
            }
            while (maxDt < until);
            return 0;
        }
    }
}
