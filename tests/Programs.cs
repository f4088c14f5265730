/*
 * Helpers the tests share for running the built programs as child processes and looking at them.
 * Root is found by walking up from the test binary to the folder holding RemoteDesktopAgent.sln,
 * and Bin joins it with the build configuration read from the test's own output path. Start puts
 * Root/stubs ahead of PATH and copies stdout into an optional StringBuilder under a lock that Text
 * also takes. CommandLines and KillAll read /proc, and Start uses ':' as the PATH separator, so
 * they work only on Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    // Runs the built programs as the README does, with the stand-ins of stubs/ first on PATH
    static class Programs
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// This is the name of the folder above the test's output folder, e.g. Debug for
        /// .../bin/Debug/net10.0.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "RemoteDesktopAgent.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// This assumes every project builds into
        /// &lt;project&gt;/bin/&lt;Configuration&gt;/net10.0.
        /// </summary>
        public static string Bin(string project) => Path.Combine(Root, project, "bin", Configuration, "net10.0");

        // A new folder
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes.
            string dir = Path.Combine(Path.GetTempPath(), "rda" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string exe, string args, string workDir, StringBuilder output = null, params (string, string)[] env)
        {
            // Stdout is always redirected and read asynchronously below, so a child never blocks
            // on a full pipe even when nothing is kept.
            var info = new ProcessStartInfo(exe, args) { WorkingDirectory = workDir, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            foreach (var (name, value) in env)
                info.Environment[name] = value;
            var process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no line is missed; with output
            // null, lines are discarded, and a null Data at end of stream adds an empty line.
            process.OutputDataReceived += (s, e) => { if (output != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        public static string Text(StringBuilder output)
        {
            // This takes the same lock as the output handler, so no half-appended line is read.
            lock (output)
                return output.ToString();
        }

        /// <summary>
        /// Polls every 250 ms and returns false on timeout, which callers wrap in Assert.True.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (IOException) { }
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// A missing file reads as "", so regex checks made before a program writes simply find
        /// nothing.
        /// </summary>
        public static string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";

        public static int FreePort()
        {
            // Port 0 lets the system choose; the listener is stopped so that the caller can bind
            // the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Ctrl+C / SIGTERM, as a user stops the program
        public static void Stop(Process process)
        {
            // kill with no option sends SIGTERM; if the process is still there after 10 s it is
            // ended by force.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            if (!process.WaitForExit(10000))
                process.Kill();
        }

        // The command lines of the running processes named so
        public static string[] CommandLines(string name) =>
            Process.GetProcessesByName(name).Select(p => Read("/proc/" + p.Id + "/cmdline").Replace('\0', ' ').Trim()).Where(c => c != "").ToArray();

        // Ends the mssa and zmq processes whose command line contains the part
        public static void KillAll(string part)
        {
            // InvalidOperationException is ignored because the process may have exited after it
            // was listed.
            foreach (var process in new[] { "mssa", "zmq" }.SelectMany(Process.GetProcessesByName).Where(p => Read("/proc/" + p.Id + "/cmdline").Contains(part)))
                try { process.Kill(); } catch (InvalidOperationException) { }
        }

        public static void CopyFolder(string from, string to)
        {
            // Paths are mapped by replacing from with to in each full path.
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            // This creates the target even when the source has no subfolders.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }
    }
}
