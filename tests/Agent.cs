/*
 * Sets up a throwaway copy of the built Demo agent next to a running ManagementServer stub, so
 * each test can start, stop and inspect its own agent. The constructor does the setup in order:
 * copy the build, restore the shipped ini files, clear leftover logs, session folders and lock
 * files, point config.ini at a free loopback port, write the server's inputs, then start the
 * server and wait for it. Received, Log and Config reread their file on every access and give an
 * empty string while it is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Tests
{
    // The agent, copied from its build into a folder of the test's own, with the management-server stand-in
    class Agent : IDisposable
    {
        /// <summary>
        /// Folder holds the server-side files (settings.json, stun.json, services, server) beside
        /// the agent copy in Dir.
        /// </summary>
        public readonly string Folder = Programs.NewFolder();
        public string Dir => Path.Combine(Folder, "agent");
        public string Received => Programs.Read(Path.Combine(Folder, "server", "received.log"));
        public string Log => Programs.Read(Path.Combine(Dir, "Log", "agent.log"));
        public string Config => Programs.Read(Path.Combine(Dir, "config.ini"));
        readonly Process server;
        Process agent;

        public Agent(string settings, int refreshCycle = 1)
        {
            Programs.CopyFolder(Programs.Bin("Demo"), Dir);
            foreach (string name in new[] { "config.ini", "ultravnc.ini" })   // as shipped, whatever a run in the build folder left
                File.Copy(Path.Combine(Programs.Root, "Demo", name), Path.Combine(Dir, name), true);
            foreach (string name in new[] { "Log", "rdpapp/sessions", "rdpapp/recordings" })
                if (Directory.Exists(Path.Combine(Dir, name)))
                    Directory.Delete(Path.Combine(Dir, name), true);
            // File.Delete does nothing when the file is absent, so no existence check is needed.
            File.Delete(Path.Combine(Dir, "autoconnect.lock"));
            File.Delete(Path.Combine(Dir, "stunConfig.cfg"));
            int port = Programs.FreePort();
            string config = Regex.Replace(Config, "server_url=.*", "server_url=http://127.0.0.1:" + port + "/");
            File.WriteAllText(Path.Combine(Dir, "config.ini"), Regex.Replace(config, "refresh_cycle=.*", "refresh_cycle=" + refreshCycle));
            Settings(settings);
            File.WriteAllText(Path.Combine(Folder, "stun.json"), "[{\"urls\":\"stun:127.0.0.1:3478\",\"username\":\"u\",\"credential\":\"c\"}]");
            Directory.CreateDirectory(Path.Combine(Folder, "services"));
            File.WriteAllText(Path.Combine(Folder, "services", "rdp-agent"), "Running");
            // The arguments are the port, settings.json, stun.json and the output folder server,
            // all relative to Folder as the working directory.
            server = Programs.Start(Path.Combine(Programs.Bin("stubs/ManagementServer"), "ManagementServer"), port + " settings.json stun.json server", Folder);
            // The recordings folder is taken as the sign that the server is up; the result is not
            // checked, so after 10 s the constructor goes on regardless.
            Programs.WaitFor(() => Directory.Exists(Path.Combine(Folder, "server", "recordings")), 10);
        }

        /// <summary>
        /// Tests also call this after Start to change the settings the agent picks up on a later
        /// refresh.
        /// </summary>
        public void Settings(string settings) => File.WriteAllText(Path.Combine(Folder, "settings.json"), settings);

        public void Start()
        {
            // The environment variables send service status, firewall rules and the input desktop
            // file into Folder instead of system locations.
            agent = Programs.Start(Path.Combine(Dir, "Demo"), "", Dir, null, ("SERVICES_DIR", Path.Combine(Folder, "services")),
                ("NETSH_RULES", Path.Combine(Folder, "netsh.rules")), ("INPUT_DESKTOP_FILE", Path.Combine(Folder, "desktop")));
        }

        public void Stop() => Programs.Stop(agent);

        public void Dispose()
        {
            // agent is null when Start was never called.
            if (agent != null && !agent.HasExited)
                agent.Kill();
            server.Kill();
            Programs.KillAll(Dir);
        }

        /// <summary>
        /// agentId is fixed at 7, which WebRtcTests relies on when it checks session ids and
        /// request lines.
        /// </summary>
        public static string WebRtc(string host = "rdp.example", bool stun = false, int refreshCycle = 1) =>
            "{\"agentId\": 7, \"refreshCycle\": " + refreshCycle + ", \"rdpConfigType\": \"WebRTC\", \"rdpParams\": {\"host\": \"" + host +
            "\", \"port\": 443, \"queryAccept\": false, \"repeaterId\": \"r1\", \"alwaysRecording\": true, \"sessionIndication\": false, \"enableStun\": " +
            (stun ? "true" : "false") + "}}";
    }
}
