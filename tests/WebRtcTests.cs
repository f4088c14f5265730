/*
 * End-to-end tests of the agent in WebRTC mode, each with its own Agent and server stub, checking
 * the agent's files, received.log and the mssa and zmq processes it starts. The helpers read the
 * session id the agent wrote to config.ini, list mssa command lines under this agent's folder,
 * build session file JSON and count session reports. The zmq collection keeps these tests from
 * running in parallel with each other, since they bind port 54320 and look at processes
 * system-wide. The last test calls WebRTC.GetPID in-process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Demo.AppCode;
using Demo.Remote;
using NetMQ;
using NetMQ.Sockets;
using Xunit;

namespace Tests
{
    [Collection("zmq")]
    public class WebRtcTests
    {
        /// <summary>
        /// This is the flag suffix expected on every mssa command line with the default
        /// Agent.WebRtc() settings.
        /// </summary>
        const string Args = " --ask-confirmation --auto-record --disable-session-indication";

        /// <summary>
        /// Groups[1] is "" until config.ini has a repeaterid line, and .* stops at the line end.
        /// </summary>
        static string RepeaterId(Agent agent) => Regex.Match(agent.Config, "repeaterid=(.*)").Groups[1].Value;

        // The repeater id is a session id the agent made: its agent id 7 and a time in ms
        static bool HasNewSession(Agent agent) => Regex.IsMatch(RepeaterId(agent), @"^7\d{13}$");

        /// <summary>
        /// Filtering on agent.Dir ignores mssa processes started for other folders.
        /// </summary>
        static string[] Mssa(Agent agent) => Programs.CommandLines("mssa").Where(c => c.Contains(agent.Dir)).ToArray();

        /// <summary>
        /// A null id leaves sessionId out of the JSON; start and end are in Unix milliseconds.
        /// </summary>
        static string Session(string id, long start, long end) =>
            "{\"host\":\"rdp.example\",\"code\":\"c\",\"requesterName\":\"admin\"," + (id == null ? "" : "\"sessionId\":\"" + id + "\",") +
            "\"assetId\":\"a\",\"userId\":[\"1\"],\"additionalUsers\":[],\"start\":" + start + ",\"end\":" + end + "}";

        /// <summary>
        /// This counts lines in received.log that start with sessiondetails and name this session
        /// id.
        /// </summary>
        static int Reports(Agent agent, string id) => Regex.Matches(agent.Received, "^sessiondetails .*\"sessionId\":\"" + id + "\"", RegexOptions.Multiline).Count;

        [Fact]
        public void ChangedSettingsStartANewSession()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                // A leftover lock file and an mssa with the old code simulate a previous session.
                File.WriteAllText(Path.Combine(agent.Dir, "autoconnect.lock"), "autoconnect");
                var running = Programs.Start(Path.Combine(agent.Dir, "rdpapp", "mssa"), "-- --code=old", agent.Dir);
                agent.Start();
                Assert.True(Programs.WaitFor(() => HasNewSession(agent), 15));
                string session = RepeaterId(agent);
                // The agent reports its new session id to the server with this exact request line.
                Assert.Contains("session {\"agentId\":7,\"sessionId\":\"" + session + "\"}", agent.Received);
                Assert.True(Programs.WaitFor(() => !File.Exists(Path.Combine(agent.Dir, "autoconnect.lock")), 5));
                // The old mssa must be ended once the new session starts.
                Assert.True(running.WaitForExit(5000));

                // Changing the host must give a new session id and log the old and new host
                // values.
                agent.Settings(Agent.WebRtc("other.example"));
                Assert.True(Programs.WaitFor(() => RepeaterId(agent) != session, 10));
                Assert.Contains("updating host current value rdp.example set value : other.example", agent.Log);
            }
        }

        [Fact]
        public void SavesTheStunListEncryptedAndDeletesItWhenDisabled()
        {
            using (var agent = new Agent(Agent.WebRtc(stun: true)))
            {
                string file = Path.Combine(agent.Dir, "stunConfig.cfg");
                agent.Start();
                Assert.True(Programs.WaitFor(() => File.Exists(file) && HasNewSession(agent), 15));
                // The key is the fixed prefix plus the activation code, padded with '1' to 32
                // ASCII bytes.
                byte[] key = Encoding.ASCII.GetBytes("<AES_KEY_PREFIX>ACTIVATE1-".PadRight(32, '1')), iv = Encoding.ASCII.GetBytes("<IV_PLACEHOLDER>");
                // The file holds Base64 of the encrypted list, and decrypting it must give back
                // the server's stun.json text exactly.
                Assert.Equal(File.ReadAllText(Path.Combine(agent.Folder, "stun.json")), Crypto.Decrypt(Convert.FromBase64String(File.ReadAllText(file)), key, iv));

                // The default settings have enableStun false, so the saved list must be deleted.
                agent.Settings(Agent.WebRtc());
                Assert.True(Programs.WaitFor(() => !File.Exists(file), 10));
            }
        }

        [Fact]
        public void ReportsASessionFileWhenItAppearsAndChangesAndDeletesItOnceEnded()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                string file = Path.Combine(agent.Dir, "rdpapp", "sessions", "s1.json");
                long start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // An end of 0 marks a session still running.
                File.WriteAllText(file, Session("s1", start, 0));
                agent.Start();
                Assert.True(Programs.WaitFor(() => Reports(agent, "s1") == 1, 45));
                // The first report carries the open session with end 0.
                Assert.Contains("\"start\":" + start + ",\"end\":0", agent.Received);

                File.WriteAllText(file, Session("s1", start, start + 5000));
                // Once the file holds an end time the agent reports it again and deletes the file;
                // an end 5000 ms after start is expected in the log.
                Assert.True(Programs.WaitFor(() => !File.Exists(file), 45));
                Assert.Contains("\"start\":" + start + ",\"end\":" + (start + 5000), agent.Received);
            }
        }

        [Fact]
        public void SessionsSeenUnchangedAreNotResentRefusedAreKeptAndOldOnesEnded()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                string dir = Path.Combine(agent.Dir, "rdpapp", "sessions");
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "current.json"), Session("current", now, 0));
                // old started 91 × 60 × 1000 = 5,460,000 ms ago, and refused has no sessionId and
                // ends 1 ms after it starts.
                File.WriteAllText(Path.Combine(dir, "old.json"), Session("old", now - 91 * 60 * 1000, 0));
                File.WriteAllText(Path.Combine(dir, "refused.json"), Session(null, now, now + 1));
                agent.Start();
                // The first pass reports old once, with three mssa running for this agent.
                Assert.True(Programs.WaitFor(() => Reports(agent, "old") == 1 && Mssa(agent).Length == 3, 45));
                // These ids are every mssa on the system at this moment, used to check that they
                // end later.
                int[] running = Process.GetProcessesByName("mssa").Select(p => p.Id).ToArray();

                Assert.True(Programs.WaitFor(() => !File.Exists(Path.Combine(dir, "old.json")), 45));
                Assert.Equal(2, Reports(agent, "old"));
                // The second report of old carries an end that starts with a nonzero digit.
                Assert.Matches("\"sessionId\":\"old\".*\"end\":[1-9]", agent.Received);
                // Every mssa seen at that moment must have exited within 5 s of old.json going.
                Assert.True(Programs.WaitFor(() => !Process.GetProcessesByName("mssa").Any(p => running.Contains(p.Id)), 5));
                // current stays unchanged over several cycles and is reported only once.
                Assert.Equal(1, Reports(agent, "current"));
                Assert.True(File.Exists(Path.Combine(dir, "refused.json")));
            }
        }

        [Fact]
        public void UploadsEachRecordingAndDeletesIt()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                string file = Path.Combine(agent.Dir, "rdpapp", "recordings", "s9.webm");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "recorded video");
                agent.Start();
                Assert.True(Programs.WaitFor(() => !File.Exists(file), 45));
                // The server stores the upload under the session id without the .webm extension.
                Assert.Equal("recorded video", File.ReadAllText(Path.Combine(agent.Folder, "server", "recordings", "s9")));
                Assert.Contains("recording ?sessionId=s9&agentId=7", agent.Received);
            }
        }

        [Fact]
        public void EndsARunningZmqAndStartsDesktopSwitcher()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                // A zmq started from the DesktopSwitcher build must be ended by the agent, which
                // then runs its own copy from agent.Dir/zmq.
                var running = Programs.Start(Path.Combine(Programs.Bin("DesktopSwitcher"), "zmq"), "", Programs.Bin("DesktopSwitcher"));
                agent.Start();
                Assert.True(running.WaitForExit(15000));
                Assert.True(Programs.WaitFor(() => Programs.CommandLines("zmq").Any(c => c.StartsWith(Path.Combine(agent.Dir, "zmq", "zmq"))), 10));
                // In NetMQ, the '>' prefix makes the socket connect rather than bind.
                using (var subscriber = new SubscriberSocket(">tcp://127.0.0.1:54320"))
                {
                    subscriber.Subscribe("win-desktop");
                    string topic;
                    // The first frame is the topic; the JSON message comes in the next frame.
                    Assert.True(subscriber.TryReceiveFrameString(TimeSpan.FromSeconds(10), out topic));
                    Assert.Equal("{\"action\": \"switch\",\"desktop\": \"default\"}", subscriber.ReceiveFrameString());
                }
            }
        }

        [Fact]
        public void KeepsTheThreeMssaRunning()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                agent.Start();
                Assert.True(Programs.WaitFor(() => Mssa(agent).Length == 3, 60));
                string args = "-- --host=rdp.example --code=" + RepeaterId(agent) + Args;
                Assert.All(Mssa(agent), c => Assert.Contains(args, c));
                // Of the three mssa, one has --input-control, one --logon-desktop and one neither.
                Assert.Single(Mssa(agent), c => c.EndsWith(args + " --input-control"));
                Assert.Single(Mssa(agent), c => c.EndsWith(args + " --logon-desktop"));

                // With the lock file present, the restarted input-control mssa must also carry
                // --auto-connect.
                File.WriteAllText(Path.Combine(agent.Dir, "autoconnect.lock"), "autoconnect");
                Process.GetProcessesByName("mssa").Single(p => Programs.Read("/proc/" + p.Id + "/cmdline").Contains("--input-control")).Kill();
                // Killing the input-control mssa drops the count to 2 until the agent restarts it.
                Assert.True(Programs.WaitFor(() => Mssa(agent).Length == 2, 5));
                Assert.True(Programs.WaitFor(() => Mssa(agent).Length == 3, 40));
                // After 3 s the count is checked again, so a restart must not leave an extra mssa
                // running.
                System.Threading.Thread.Sleep(3000);
                Assert.Equal(3, Mssa(agent).Length);
                Assert.Single(Mssa(agent), c => c.EndsWith(args + " --auto-connect --input-control"));
            }
        }

        [Fact]
        public void MssaComeBackWithTheNewSession()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                agent.Start();
                Assert.True(Programs.WaitFor(() => Mssa(agent).Length == 3, 60));
                string session = RepeaterId(agent);

                agent.Settings(Agent.WebRtc("other.example"));
                // On a settings change all mssa end and a new session id is written before they
                // come back.
                Assert.True(Programs.WaitFor(() => RepeaterId(agent) != session && Mssa(agent).Length == 0, 10));
                // All three must return with the new host and the new session id as code.
                Assert.True(Programs.WaitFor(() => Mssa(agent).Count(c => c.Contains("--host=other.example --code=" + RepeaterId(agent) + Args)) == 3, 40));
            }
        }

        [Fact]
        public void AddsTheFirewallRuleOnceAndGrantsUsersTheAppFolder()
        {
            using (var agent = new Agent(Agent.WebRtc()))
            {
                string rdpapp = Path.Combine(agent.Dir, "rdpapp");
                agent.Start();
                Assert.True(Programs.WaitFor(() => agent.Log.Contains("setting permission"), 15));
                Assert.Contains("AddRule : Ok.", agent.Log);
                Assert.Contains("setting permission : \"" + rdpapp + "\" /T /grant Users:(OI)(CI)F", agent.Log);
                // The grant shows on Linux as write permission for others on the rdpapp folder.
                Assert.True(Programs.WaitFor(() => File.GetUnixFileMode(rdpapp).HasFlag(UnixFileMode.OtherWrite), 5));
                agent.Stop();

                agent.Start();
                // The second start sets the permission again but must not add the firewall rule
                // again.
                Assert.True(Programs.WaitFor(() => Regex.Matches(agent.Log, "setting permission").Count == 2, 15));
                Assert.Single(Regex.Matches(agent.Log, "AddRule : "));
                // netsh.rules holds exactly one rule line, for mssa.exe in rdpapp.
                Assert.Equal("name=mssa dir=in action=allow program=" + Path.Combine(rdpapp, "mssa.exe") + " enable=yes\n", File.ReadAllText(Path.Combine(agent.Folder, "netsh.rules")));
            }
        }

        [Fact]
        public void GetPidGivesMinusOneForNothingAndLeavesOutTheNotForms()
        {
            // With no matching process, GetPID returns -1.
            Assert.Equal(-1, WebRTC.GetPID("mssa.exe", "--code=none", new string[0]));
            string mssa = Path.Combine(Programs.Root, "stubs", "mssa");
            // Three stub mssa share code 77: one with --input-control, one with --logon-desktop
            // and one with no extra flag.
            var started = new[] { "--input-control", "--logon-desktop", "" }.Select(a => Programs.Start(mssa, "-- --code=77 " + a, Programs.Root)).ToArray();
            try
            {
                Assert.True(Programs.WaitFor(() => Programs.CommandLines("mssa").Count(c => c.Contains("--code=77")) == 3, 5));
                // Leaving out the two flags leaves only the plain mssa, started last.
                Assert.Equal(started[2].Id, WebRTC.GetPID("mssa.exe", "--code=77", new[] { "--logon-desktop", "--input-control" }));
            }
            finally
            {
                // The stubs run outside any agent folder, so they are ended by their code here.
                Programs.KillAll("--code=77");
            }
        }
    }
}
