using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;
using ZalreTia.StandIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreTia.Tests
{
    /// <summary>
    /// Runs the built program as its users do: "dotnet ZalreTia.dll" in a folder holding the build
    /// output and a ZalreTia.dll.config of the test's own.
    /// </summary>
    internal static class ZalreTiaProgram
    {
        public static readonly string ProgramDirectory = typeof(ZalreTiaProgram).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ProgramDirectory").Value;

        private static readonly string StubsDirectory = Path.Combine(ProgramDirectory, "../../../../../stubs");

        /// <summary>
        /// A CyviTro stand-in on a free port that knows the user and schema of the shipped config.
        /// </summary>
        public static CyviTroStandIn StartCyviTro() => new CyviTroStandIn(0, "importer@example.com", "cyvitro", "demo");

        /// <summary>
        /// Settings that point the program at the stand-in, with the given custom queries of the
        /// PostgreSQL stand-in.
        /// </summary>
        public static Dictionary<string, string> Settings(CyviTroStandIn cyviTro, params string[] queries)
        {
            var settings = new Dictionary<string, string> { ["CyviTroApiAddress"] = cyviTro.Address };
            foreach (string query in queries)
            {
                settings[query + "Query"] = File.ReadAllText(Path.Combine(StubsDirectory, "postgres", query + ".sql"));
            }
            return settings;
        }

        /// <summary>
        /// Runs SQL on the source database that the shipped config names, "?" taking the values.
        /// </summary>
        public static void ExecuteSql(string sql, params object[] values)
        {
            string connectionString = XDocument.Load(Path.Combine(ProgramDirectory, "ZalreTia.dll.config")).Root
                .Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == "sourceConnectionString")
                .Attribute("value").Value;
            using (var connection = new OdbcConnection(connectionString))
            using (var command = new OdbcCommand(sql, connection))
            {
                foreach (object value in values)
                {
                    command.Parameters.AddWithValue("", value);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The shipped ZalreTia.dll.config with each given setting put in, and delay 0.
        /// </summary>
        public static (int ExitCode, string Output) Run(IDictionary<string, string> settings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "zalretia-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(ProgramDirectory, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(ProgramDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            string configFile = Path.Combine(folder, "ZalreTia.dll.config");
            XDocument config = XDocument.Load(configFile);
            XElement appSettings = config.Root.Element("appSettings");
            foreach (var setting in settings.Append(new KeyValuePair<string, string>("delay", "0")))
            {
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == setting.Key).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
            }
            config.Save(configFile);

            var startInfo = new ProcessStartInfo("dotnet", "ZalreTia.dll")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(300000))
                {
                    process.Kill(true);
                }
                process.WaitForExit();
                Directory.Delete(folder, true);
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
