/*
 * End-to-end tests that run the Demo agent through Agent with UltraVNC settings from the server
 * stub, then check what it requested, logged and wrote. Vnc builds the settings JSON by pasting
 * its admin, ultravnc and remove arguments in raw, so callers pass quoted, comma-separated
 * strings.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class UltraVncTests
    {
        public static string Vnc(string admin, string ultravnc = "", string remove = "", int agentId = 0, int refreshCycle = 1) =>
            "{\"agentId\": " + agentId + ", \"refreshCycle\": " + refreshCycle + ", \"rdpConfigType\": \"UltraVNC\", \"params\": {\"admin\": [" + admin +
            "], \"ultravnc\": [" + ultravnc + "], \"common\": []}, \"removeParams\": {\"admin\": [" + remove + "]}}";

        /// <summary>
        /// Multiline lets ^ match at every line, so each settings request in received.log that
        /// carries ACTIVATE1 counts once.
        /// </summary>
        static int SettingsRequests(Agent agent) => Regex.Matches(agent.Received, "^settings .*\"agentActivationCode\":\"ACTIVATE1\"", RegexOptions.Multiline).Count;

        [Fact]
        public void StartsLogsAndAsksForSettingsEveryRefreshCycle()
        {
            using (var agent = new Agent(Vnc("\"QueryTimeout=10\"")))
            {
                agent.Start();
                // With a refresh cycle of 1, three requests within 20 s show the agent keeps
                // asking.
                Assert.True(Programs.WaitFor(() => SettingsRequests(agent) >= 3, 20));
                agent.Stop();
                // Singleline lets .* span lines, so this checks that the four messages appear in
                // this order.
                Assert.Matches(new Regex("Service started.*Remote desktop type : UltraVNC.*VNC data are upto date.*Service stopped", RegexOptions.Singleline), agent.Log);
            }
        }

        [Fact]
        public void WritesChangedSettingsRemovesKeysMasksPasswordsAndRestartsTheService()
        {
            // This gives two admin keys, a password under ultravnc, and LockSetting to remove.
            using (var agent = new Agent(Vnc("\"QueryTimeout=20\", \"service_commandline=-service\"", "\"passwd=secret12\"", "\"LockSetting\"")))
            {
                agent.Start();
                Assert.True(Programs.WaitFor(() => agent.Log.Contains("VNC data are upto date"), 40));
                string ini = Programs.Read(Path.Combine(agent.Dir, "ultravnc.ini"));
                // passwd must land in [ultravnc], and both admin keys in [admin] before [poll].
                Assert.Matches(new Regex(@"\[ultravnc\]\npasswd=secret12\n.*\[admin\].*QueryTimeout=20\n.*service_commandline=-service\n.*\[poll\]", RegexOptions.Singleline), ini);
                Assert.DoesNotContain("LockSetting", ini);
                // The password is logged only as ########, never in clear.
                Assert.Contains("key : passwd config value  response value : ########", agent.Log);
                Assert.DoesNotContain("secret12", agent.Log);
                // The restart is logged as Running, then Stopped, then Running.
                Assert.Matches(new Regex("rdp-agent status : Running.*rdp-agent status after stop : Stopped.*rdp-agent status after start : Running", RegexOptions.Singleline), agent.Log);
                Assert.Equal("Running", File.ReadAllText(Path.Combine(agent.Folder, "services", "rdp-agent")));
            }
        }

        [Fact]
        public void TakesANewAgentIdAndRefreshCycle()
        {
            // config.ini starts at 60 s but the server sends 1, so three requests within 20 s can
            // only come once the agent has taken the new cycle.
            using (var agent = new Agent(Vnc("\"QueryTimeout=10\"", agentId: 9, refreshCycle: 1), refreshCycle: 60))
            {
                agent.Start();
                Assert.True(Programs.WaitFor(() => SettingsRequests(agent) >= 3, 20));
                Assert.Matches(new Regex(@"agent_id=9\n.*refresh_cycle=1", RegexOptions.Singleline), agent.Config);
                Assert.Contains("\"agentId\":9", agent.Received);
            }
        }
    }
}
