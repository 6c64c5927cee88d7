/*
 * Runs the built program with one faulty setting at a time and checks that it stops with exit code
 * 1 and names the setting. With both imports switched off it exits with 0 after a hint. Settings
 * that are not given keep their shipped values.
 */
using System.Collections.Generic;
using Xunit;

namespace ZalreTia.Tests
{
    public class StartTests
    {
        [Fact]
        public void SettingsCheckStopsOnEachKindOfMistake()
        {
            var run = ZalreTiaProgram.Run(new Dictionary<string, string> { ["sourceKind"] = "Foo" });
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Invalid value for \"sourceKind\"", run.Output);

            run = ZalreTiaProgram.Run(new Dictionary<string, string> { ["importCalls"] = "yes" });
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Invalid value for \"importCalls\"", run.Output);

            // An empty sourceBaseAddress counts as missing.
            run = ZalreTiaProgram.Run(new Dictionary<string, string> { ["sourceKind"] = "GenesisApi", ["sourceBaseAddress"] = "" });
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("sourceBaseAddress is missing", run.Output);

            // Switching both imports off is not an error, and the exit code is 0.
            run = ZalreTiaProgram.Run(new Dictionary<string, string> { ["importCalls"] = "false", ["importAgentEvents"] = "false" });
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Set either \"importCalls\" or \"importAgentEvents\" to true", run.Output);
        }
    }
}
