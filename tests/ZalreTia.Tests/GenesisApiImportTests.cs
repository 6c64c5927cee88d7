using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreTia.StandIns;

namespace ZalreTia.Tests
{
    /// <summary>
    /// The import of the websupervisor's trackers, run against its stand-in and the CyviTro one.
    /// </summary>
    public class GenesisApiImportTests
    {
        private static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);

        /// <summary>
        /// Gives one row per hour, with the given field set to that hour and "stamp" at yesterday
        /// plus it, written with "s" so it carries no zone. For example, Rows("callId", 1, 7) gives
        /// callId 1 at 01:00:00 and callId 7 at 07:00:00.
        /// </summary>
        private static List<JObject> Rows(string field, params int[] hours) =>
            hours.Select(h => new JObject { [field] = h, ["stamp"] = Yesterday.AddHours(h).ToString("s") }).ToList();

        [Fact]
        public void TrackerRowsArriveOnceAndTheNextRunResumesAfterThem()
        {
            // Port 0 picks a free port. The app id and secret must be the ones the shipped config
            // sends, since overriding sourcePassword later makes the login fail.
            using (var cyviTro = ZalreTiaProgram.StartCyviTro())
            using (var websupervisor = new WebsupervisorStandIn(0, "zalretia", "websupervisor", Rows("callId", 1, 7, 13), Rows("type", 2, 8)))
            {
                var settings = ZalreTiaProgram.Settings(cyviTro);
                settings["sourceKind"] = "GenesisApi";
                settings["sourceBaseAddress"] = websupervisor.Address;
                settings["initialImportDays"] = "1";

                var run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("Logged out from websupervisor", run.Output);
                var store = cyviTro.Switch(1);
                Assert.Equal(new[] { 1, 7, 13 }, store.CallTracker.Values.Select(r => (int)r["callId"]).OrderBy(h => h));
                Assert.Equal(new[] { 2, 8 }, store.AgentTracker.Values.Select(r => (int)r["type"]).OrderBy(h => h));
                int posted = cyviTro.Posts.Count;
                // The first run's posts total five rows, so each of the three call rows and two
                // agent rows was sent exactly once.
                Assert.Equal(5, cyviTro.Posts.Sum(p => p.Rows));

                // Each tracker resumes from its latest row, which alone is sent again.
                run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains($"Imported calls between {Yesterday.AddHours(13)} and {Yesterday.AddHours(19)}", run.Output);
                // Posts with no rows are left out of the comparison.
                Assert.Equal(new[] { ("genesis-call-tracker", 1), ("genesis-agent-tracker", 1) },
                    cyviTro.Posts.Skip(posted).Where(p => p.Rows > 0));
                Assert.Equal(3, store.CallTracker.Count);
                Assert.Equal(2, store.AgentTracker.Count);

                posted = cyviTro.Posts.Count;
                settings["sourcePassword"] = "wrong";
                run = ZalreTiaProgram.Run(settings);
                Assert.Equal(1, run.ExitCode);
                Assert.Contains($"Login to {websupervisor.Address} failed", run.Output);
                Assert.Equal(posted, cyviTro.Posts.Count);

                // A refused upload ends the run, so its window is not passed over.
                settings.Remove("sourcePassword");
                foreach (string endpoint in new[] { "genesis-call-tracker", "genesis-agent-tracker" })
                {
                    cyviTro.Refused = endpoint;
                    run = ZalreTiaProgram.Run(settings);
                    Assert.Equal(1, run.ExitCode);
                    Assert.Contains($"Failed to save to {endpoint}", run.Output);
                    Assert.DoesNotContain("Imported agent events", run.Output);
                }
            }
        }
    }
}
