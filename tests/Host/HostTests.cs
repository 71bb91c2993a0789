/*
 * Runs the built Host program as a child process on a copy of the sample BepInEx folder. It feeds
 * two console commands through standard input and checks the output against the catalog the Host
 * read. The expected reward ids are read from the copied JSON rather than fixed in the test, so
 * the test follows changes to the sample.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EventRewards.Tests.Host
{
    public class HostTests
    {
        /// <summary>examples/Host/BepInEx of the checkout the tests were built from.</summary>
        static string SampleFolder()
        {
            // Climbs parent folders from the test binaries until one holds the solution file, so
            // the path does not depend on the build output layout.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "EventRewards.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "examples", "Host", "BepInEx");
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Copies files first, then each subfolder recursively. File.Copy runs without
            // overwrite, which holds because the target is a new random folder.
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        [Fact]
        public void Host_WithTheSample_ListsItsRewardsAndPrintsUsage()
        {
            // As the README starts it: the Host in a folder holding the sample's BepInEx folder.
            string work = Path.Combine(Path.GetTempPath(), "er-tests", Path.GetRandomFileName());
            Copy(SampleFolder(), Path.Combine(work, "BepInEx"));
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
            {
                WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using var host = Process.Start(start);
            host.StandardInput.Write("eventreward list\neventreward\n");
            // Closing stdin ends the input, so the Host exits after the two commands and ReadToEnd
            // returns.
            host.StandardInput.Close();
            // All output is read before WaitForExit, so the child never waits on a full pipe.
            // Trimming '\r' copes with Windows line ends.
            string[] lines = host.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Assert.True(host.WaitForExit(60000));
            Assert.Equal(0, host.ExitCode);

            var ids = JObject.Parse(File.ReadAllText(Path.Combine(work, "BepInEx", "config", "elralix.EventRewards.rewards.json")))["rewards"]
                .Select(r => (string)r["id"]).ToList();
            Assert.Contains("hunt_reward", ids);
            Assert.Contains($"[Info:Event Rewards] Загружено наград: {ids.Count}, предупреждений: 0", lines);
            // One "id: ..." line must appear for each catalog reward, in catalog order, and no
            // other line may start with a catalog id.
            Assert.Equal(ids, lines.Where(l => ids.Any(id => l.StartsWith(id + ": "))).Select(l => l.Split(':')[0]));
            Assert.StartsWith("Использование: eventreward list | give", lines.Single(l => l.StartsWith("Использование")));
        }
    }
}
