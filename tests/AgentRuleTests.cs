/*
 * Unit tests that call agent classes in-process rather than running the Demo program: the IniFile
 * reader and writer, UltraVNC.DecodeResponse writing ultravnc.ini, and the Logwrapper memory log.
 * xUnit makes a new instance for each test, so each test gets its own temp folder.
 */
using System;
using System.IO;
using System.Linq;
using Demo.AppCode;
using Demo.Remote;
using Demo.Service;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Tests
{
    public class AgentRuleTests
    {
        readonly string folder = Programs.NewFolder();

        [Fact]
        public void IniFileReadsUpdatesAddsAndRemovesKeysKeepingTheRest()
        {
            string file = Path.Combine(folder, "test.ini");
            // The text mixes a leading comment, a commented-out key, spaces around a value, a
            // blank line and a second section, so the final comparison shows which lines survive
            // the writes.
            File.WriteAllText(file, "; comment\n[one]\na=1\n;b=commented\nc = text \n\n[two]\na=2\nbig=99999\n");
            var ini = new IniFile(file, ";");

            // "c = text " reads back trimmed, and the commented ;b is not a key, so its default
            // comes back.
            Assert.Equal("text", ini.GetValue("one", "c", "none"));
            Assert.Equal("none", ini.GetValue("one", "b", "none"));
            // Section and key lookups ignore case: TWO and A find a=2 in [two].
            Assert.Equal(2, ini.GetInteger("TWO", "A", 0, 0, 10));
            // 99999 is clamped to the maximum 100, while the non-numeric "text" falls back to the
            // default 5.
            Assert.Equal(100, ini.GetInteger("two", "big", 0, 0, 100));
            Assert.Equal(5, ini.GetInteger("one", "c", 5, 0, 100));

            // SetValue gives 0 when the value is already equal and 1 when it writes, including a
            // new key or a new section.
            Assert.Equal(0, ini.SetValue("one", "a", "1"));
            Assert.Equal(1, ini.SetValue("one", "a", "3"));
            Assert.Equal(1, ini.SetValue("one", "d", "new"));
            Assert.Equal(1, ini.SetValue("three", "e", "5"));
            // Deleting big a second time gives 0, and setting c to null removes it.
            Assert.Equal(1, ini.DeleteKey("two", "big"));
            Assert.Equal(0, ini.DeleteKey("two", "big"));
            Assert.Equal(1, ini.SetValue("one", "c", null));

            // The new key d sits after the removed c in [one], [three] is appended at the end, and
            // the comment lines are kept.
            Assert.Equal("; comment\n[one]\na=3\n;b=commented\nd=new\n\n[two]\na=2\n[three]\ne=5\n", File.ReadAllText(file));
            Assert.Equal("new", new IniFile(file, ";").GetValue("one", "d", null));
        }

        [Fact]
        public void DecodeResponseTellsAnIntFromAStringSettingAddsAnUnknownKeyAndTakesMissingLists()
        {
            // APPDIR is static and read by UltraVNC to find its ini files; it needs the trailing
            // slash.
            Program.APPDIR = folder + "/";
            foreach (string name in new[] { "config.ini", "ultravnc.ini" })
                File.Copy(Path.Combine(Programs.Root, "Demo", name), Path.Combine(folder, name));
            string ini = Path.Combine(folder, "ultravnc.ini"), before = File.ReadAllText(ini);
            var vnc = new UltraVNC(new Config());

            // QueryTimeout=010 equals the shipped 10 as an integer, and passwd is empty as
            // shipped, so nothing changes, false is returned and the file stays byte for byte.
            Assert.False(vnc.DecodeResponse(UltraVncTests.Vnc("\"QueryTimeout=010\"", "\"passwd=\"", refreshCycle: 60)));
            Assert.Equal(before, File.ReadAllText(ini));

            vnc.DecodeResponse(UltraVncTests.Vnc("\"QueryTimeout=11\", \"path=010\", \"Unknown=1\"", refreshCycle: 60));
            // path is a text setting, so 010 is written as given, and the unknown key is appended
            // directly after service_commandline.
            Assert.Equal(before.Replace("QueryTimeout=10", "QueryTimeout=11").Replace("path=\n", "path=010\n").Replace("service_commandline=\n", "service_commandline=\nUnknown=1\n"), File.ReadAllText(ini));

            // Without the common and admin lists and the remove lists: the rest is written and the service restarted
            Directory.CreateDirectory(Path.Combine(folder, "services"));
            File.WriteAllText(Path.Combine(folder, "services", "rdp-agent"), "Stopped");
            // DecodeResponse runs in this process, so SERVICES_DIR has to be set on the test's own
            // environment.
            Environment.SetEnvironmentVariable("SERVICES_DIR", Path.Combine(folder, "services"));
            vnc.DecodeResponse("{\"agentId\": 0, \"refreshCycle\": 60, \"params\": {\"ultravnc\": [\"port=5901\"]}}");
            Assert.Contains("port=5901", File.ReadAllText(ini));
            // The status file was Stopped before, so Running shows that the service was started.
            Assert.Equal("Running", File.ReadAllText(Path.Combine(folder, "services", "rdp-agent")));
        }

        [Fact]
        public void LogKeepsABoundedNumberOfEventsInMemory()
        {
            var log = new Logwrapper().Setup("memory.log", "memory");
            for (int i = 0; i < 3000; i++)
                log.Info(i);
            // The Logger is cast to log4net's Logger to reach its single MemoryAppender; after
            // 3000 events it must hold between 1 and 1000.
            Assert.InRange(((Logger)log.Logger).Appenders.OfType<MemoryAppender>().Single().GetEvents().Length, 1, 1000);
        }
    }
}
