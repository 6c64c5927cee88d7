using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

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
