/*
 * Tests for the ValneBex program, run as a child process in a per-test folder and judged by the
 * Updater.log or Event.log it writes there. They cover -x with -u (an XML list of executables plus
 * a zip package), -j (a JSON list of app and args) and -restart for a service whose status is a
 * file under SERVICES_DIR.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ValneBexTests
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Programs.NewFolder(), "update-1")).FullName;   // a '-' in each path

        // Runs ValneBex from its own folder's build, in the test's folder, and returns Updater.log
        string Run(string args, params (string, string)[] env)
        {
            // Stdout is discarded; only the log files in folder are checked.
            var process = Programs.Start(Path.Combine(Programs.Bin("ValneBex"), "ValneBex"), args, folder, null, env);
            // The test fails if ValneBex has not exited within 30 s.
            Assert.True(process.WaitForExit(30000));
            return Programs.Read(Path.Combine(folder, "Updater.log"));
        }

        [Fact]
        public void Update_ExtractsThePackageAndRunsEachExecutable()
        {
            // The nested usings close the entry writer before the archive, so "version 2" is
            // stored in new/agent.txt.
            using (var zip = ZipFile.Open(Path.Combine(folder, "package.zip"), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("new/agent.txt").Open()))
                    writer.Write("version 2");
            // The second entry prints and exits with 3, so the log must record a nonzero exit code
            // together with its output.
            File.WriteAllText(Path.Combine(folder, "update.xml"), @"<Package><Updates>
  <Executables><appName>echo</appName><arguments>first row</arguments></Executables>
  <Executables><appName>sh</appName><arguments>-c ""echo second row; exit 3""</arguments></Executables>
</Updates></Package>");

            string log = Run($"-x {folder}/update.xml -u {folder}/package.zip");

            Assert.Equal("version 2", File.ReadAllText(Path.Combine(folder, "new", "agent.txt")));
            // The log shows the command with its arguments, then two further fields, then the exit
            // code and the output.
            Assert.Matches(@"echo first row\s+\S+ \S+ Exitcode : 0 Output : first row", log);
            Assert.Matches(@"Exitcode : 3 Output : second row", log);
            Assert.Contains("Update over.", log);
        }

        [Fact]
        public void Update_WithoutUpdatesRunsNothing()
        {
            // The package is an empty file and the Executables element is not inside Updates.
            File.WriteAllText(Path.Combine(folder, "package.zip"), "");
            File.WriteAllText(Path.Combine(folder, "update.xml"), "<Package><Executables><appName>echo</appName><arguments>row</arguments></Executables></Package>");

            string log = Run($"-x {folder}/update.xml -u {folder}/package.zip");

            Assert.Contains("Update over.", log);
            // The run still finishes, but no executable outside Updates is run.
            Assert.DoesNotContain("Exitcode", log);
        }

        [Fact]
        public void Upgrade_RunsEachEntryOfTheJsonList()
        {
            // The third entry writes 200000 bytes to stderr before echoing, so a large stderr must
            // not keep it from finishing with exit code 0.
            File.WriteAllText(Path.Combine(folder, "upgrade.json"), @"[{""app"": ""echo"", ""args"": ""one""}, {""app"": ""sh"", ""args"": ""-c \""exit 5\""""},
  {""app"": ""sh"", ""args"": ""-c \""head -c 200000 /dev/zero >&2; echo loud\""""}]");

            string log = Run($"-j {folder}/upgrade.json");

            Assert.Contains("Exitcode : 0 Output : one", log);
            Assert.Contains("Exitcode : 5 Output :", log);
            Assert.Contains("Exitcode : 0 Output : loud", log);
        }

        [Fact]
        public void Restart_StopsTheRunningServiceAndStartsIt()
        {
            Directory.CreateDirectory(Path.Combine(folder, "services"));
            File.WriteAllText(Path.Combine(folder, "services", "rdp-agent"), "Running");

            // The status file starts as Running, and the restart must take it through Stopped back
            // to Running.
            Run("-restart rdp-agent", ("SERVICES_DIR", Path.Combine(folder, "services")));

            string events = Programs.Read(Path.Combine(folder, "Event.log"));
            Assert.Matches(new Regex("Service status : Running.*status after stop : Stopped.*status after start : Running.*Restarted Service rdp-agent", RegexOptions.Singleline), events);
            Assert.Equal("Running", File.ReadAllText(Path.Combine(folder, "services", "rdp-agent")));
        }
    }
}
