using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZalreTia.Tests
{
    /// <summary>
    /// The imports from the source database, run against the PostgreSQL and CyviTro stand-ins.
    /// </summary>
    public class DatabaseImportTests
    {
        /// <summary>
        /// The current time of day cut to whole seconds by the (int) cast; for example, 10:15:42.7
        /// becomes 10:15:42. The times built from it in SQL and in the asserts therefore carry no
        /// fraction. Being computed once, it gives the inserted rows and the expected values the
        /// same base.
        /// </summary>
        private static readonly DateTime Anchor = DateTime.Today.AddSeconds((int)(DateTime.Now - DateTime.Today).TotalSeconds);

        [Fact]
        public void CallsByIdArriveOnceInPagesAndResumeFromLastId()
        {
            // Calls 1 to 10 are older than the start; 11 to 610 are newer.
            ZalreTiaProgram.ExecuteSql(@"TRUNCATE statcallend, statcallstart;
                INSERT INTO statcallstart SELECT i, CASE WHEN i <= 10 THEN CAST(? AS timestamp) - interval '3 days'
                    ELSE CAST(? AS timestamp) - i * interval '1 minute' END FROM generate_series(1, 610) i;
                INSERT INTO statcallend SELECT callid, stamp, 1 + callid % 2, 1, CASE WHEN callid % 5 = 0 THEN NULL ELSE 7 END,
                    (callid % 30) / 4.0, callid % 3, CASE WHEN callid % 6 = 0 THEN 3 WHEN callid % 7 = 0 THEN 2 ELSE 0 END
                    FROM statcallstart", Anchor, Anchor);

            using (var cyviTro = ZalreTiaProgram.StartCyviTro())
            {
                var settings = ZalreTiaProgram.Settings(cyviTro, "calls", "callsMinID");
                settings["importAgentEvents"] = "false";
                settings["initialImportDays"] = "1";

                var run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal(new[] { ("calls", 500), ("calls", 100) }, cyviTro.Posts);
                var calls = cyviTro.Switch(1).Calls.Values.OrderBy(c => (int)c["callid"]).ToList();
                Assert.Equal(Enumerable.Range(11, 600), calls.Select(c => (int)c["callid"]));
                foreach (JObject call in calls)
                {
                    int id = (int)call["callid"];
                    // Each call keeps its source stamp, Anchor minus callid minutes.
                    Assert.Equal(Anchor.AddMinutes(-id), (DateTime)call["timestamp"]);
                    // Worked example for callid 37: 37 % 30 is 7, stored as 1.75, so wrap is
                    // expected as 1000 * 7 / 4 = 1750 ms. The same call expects talk 1000, tag1
                    // 1002, tag2 null and tag3 4. Since 1000 is a multiple of 4, the integer
                    // division loses nothing.
                    Assert.Equal(1000 * (id % 30) / 4, (int)call["wrap"]);
                    Assert.Equal(1000 * (id % 3), (int)call["talk"]);
                    Assert.Equal(id % 2 == 0 ? 1001 : 1002, (long)call["tag1"]);
                    Assert.Equal(id % 2 == 0 ? 2001 : (long?)null, (long?)call["tag2"]);
                    Assert.Equal(id % 2 == 0 ? 3 : 4, (int)call["tag3"]);
                    // The source code is 3 where callid % 6 is 0, and otherwise 2 where callid % 7
                    // is 0. A 3 counts as an abandon only where the fifth column holds 7 rather
                    // than NULL (callid % 5 != 0), while a 2 counts either way. So 36 and 35 give
                    // 1, and 30 gives 0.
                    int abandon = (id % 6 == 0 && id % 5 != 0) || (id % 6 != 0 && id % 7 == 0) ? 1 : 0;
                    Assert.Equal(abandon, (int)call["abandon"]);
                    Assert.Null((int?)call["timeToAnswer"]);
                }

                run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("Importing calls with id larger than 610", run.Output);
                Assert.Equal(2, cyviTro.Posts.Count);
            }
        }

        /// <summary>
        /// With initialImportDays 5, the run reaches the group 4 days old. The expected posts are 5
        /// and 5 for the two older groups, then the 1500 newest rows as 1001 and 499.
        /// </summary>
        [Fact]
        public void AgentEventsArriveOnceInBatchesOfEachWindow()
        {
            // Five events in each of the two older windows, 1500 in the newest, reason codes NULL
            // for every even one.
            ZalreTiaProgram.ExecuteSql(@"TRUNCATE statagenttracker;
                INSERT INTO statagenttracker SELECT 'agent' || i % 5,
                    CAST(? AS timestamp) - CASE WHEN i <= 5 THEN interval '4 days' WHEN i <= 10 THEN interval '2 days' ELSE interval '12 hours' END
                        + i * interval '1 second',
                    1 + i % 4, CASE WHEN i % 2 = 1 THEN 'r' || i END, 0
                    FROM generate_series(1, 1510) i", Anchor);

            using (var cyviTro = ZalreTiaProgram.StartCyviTro())
            {
                var settings = ZalreTiaProgram.Settings(cyviTro, "agentEvents");
                settings["importCalls"] = "false";
                settings["initialImportDays"] = "5";

                var run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal(new[] { ("agent-event", 5), ("agent-event", 5), ("agent-event", 1001), ("agent-event", 499) }, cyviTro.Posts);
                var agentEvents = cyviTro.Switch(1).AgentEvents.Values.OrderBy(e => (DateTime)e["timestamp"]).ToList();
                Assert.Equal(1510, agentEvents.Count);
                // Timestamps rise with i (Anchor minus 4 days, 2 days or 12 hours, plus i
                // seconds), so position i - 1 in timestamp order is row i. Worked example, row 6:
                // employee agent1; source kind 1 + 6 % 4 = 3, which arrives as kind 2; reason code
                // NULL because 6 is even.
                for (int i = 1; i <= 1510; i++)
                {
                    JObject agentEvent = agentEvents[i - 1];
                    Assert.Equal("agent" + i % 5, (string)agentEvent["employeeSwitchId"]);
                    Assert.Equal(i % 4, (int)agentEvent["kind"]);
                    Assert.Equal(i % 2 == 1 ? "r" + i : null, (string)agentEvent["reasonCode"]);
                }

                // A failed query ends the run, so its window is not passed over.
                settings["agentEventsQuery"] = "SELECT no_such_column FROM statagenttracker WHERE ? < ?";
                // The query fails on a column that does not exist. The run exits with 1 and never
                // reports its total.
                run = ZalreTiaProgram.Run(settings);
                Assert.Equal(1, run.ExitCode);
                Assert.DoesNotContain("Total count of uploaded agent events", run.Output);
            }
        }

        /// <summary>
        /// Hour times are written as hhmm, and each posted call sums the split and agent rows of
        /// one hour. At 01:00, talk 10 + 5 seconds gives 15000 ms, wrap 2 + 1 gives 3000, and noc 7
        /// is 4 + 1 from the agent rows plus the split row's 2 abandons. At 07:00 the two split
        /// rows add up to 2 abandons. The 13:00 call comes from the agent row alone, and the 13:30
        /// row, which counts no call, posts nothing. Each of the three calls is its own post.
        /// </summary>
        [Fact]
        public void CallsByDateArriveSummedWithAgentSegmentsAndResumeFromLastTimeLocal()
        {
            // Yesterday: at 01:00 split 1 with two agents; at 07:00 two rows of split 2; at 13:00
            // an agent with no split row; at 13:30 a split row that counts no call.
            ZalreTiaProgram.ExecuteSql(@"TRUNCATE hsplit, hagent;
                INSERT INTO hsplit VALUES (CAST(? AS date), 100, 1, 2), (CAST(? AS date), 700, 2, 1), (CAST(? AS date), 700, 2, 1),
                    (CAST(? AS date), 1330, 2, 0);
                INSERT INTO hagent VALUES (CAST(? AS date), 100, 'a1', 1, 4, 10, 2), (CAST(? AS date), 100, 'a2', 1, 1, 5, 1),
                    (CAST(? AS date), 1300, 'a1', 1, 3, 20, 4)", Enumerable.Repeat((object)DateTime.Today.AddDays(-1), 7).ToArray());

            using (var cyviTro = ZalreTiaProgram.StartCyviTro())
            {
                var settings = ZalreTiaProgram.Settings(cyviTro, "callsbyDate", "callsByDateAgent", "agentEvents");
                settings["importAgentEvents"] = "false";
                settings["initialImportDays"] = "1";

                var run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal(new[] { ("calls", 1), ("calls", 1), ("calls", 1) }, cyviTro.Posts);
                var calls = cyviTro.Switch(1).Calls.Values.OrderBy(c => (DateTime)c["timestamp"]).ToList();
                Assert.Equal(
                    new[] { "01:00 1 abandon 2 noc 7 talk 15000 wrap 3000 a1 10000 2000 a2 5000 1000", "07:00 2 abandon 2 noc 2 talk 0 wrap 0", "13:00 1 abandon 0 noc 3 talk 20000 wrap 4000 a1 20000 4000" },
                    calls.Select(c => $"{c["timestamp"]:HH:mm} {c["tag1"]} abandon {c["abandon"]} noc {c["noc"]} talk {c["talk"]} wrap {c["wrap"]}"
                        + string.Concat(c["segments"].Select(g => $" {g["agent"]} {g["talk"]} {g["wrap"]}"))));

                run = ZalreTiaProgram.Run(settings);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal(4, cyviTro.Posts.Count);
                Assert.Equal(3, cyviTro.Switch(1).Calls.Count);
            }
        }

        [Fact]
        public void CyviTroRefusalsEndTheRun()
        {
            using (var cyviTro = ZalreTiaProgram.StartCyviTro())
            {
                var settings = ZalreTiaProgram.Settings(cyviTro, "agentEvents");
                settings["importCalls"] = "false";
                settings["password"] = "wrong";
                var run = ZalreTiaProgram.Run(settings);
                Assert.Equal(1, run.ExitCode);
                Assert.Contains("Failed to login to CyviTro", run.Output);

                // Removing the setting brings back the shipped password, because Run writes only
                // the given settings over the shipped config.
                settings.Remove("password");
                settings["customerSchema"] = "other";
                run = ZalreTiaProgram.Run(settings);
                Assert.Equal(1, run.ExitCode);
                Assert.Contains("Is the \"customerSchema\" value entered correctly?", run.Output);
                Assert.Empty(cyviTro.Posts);
            }
        }
    }
}
