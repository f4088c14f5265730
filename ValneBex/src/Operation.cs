/*
 * Runs an updater that reads ";-"-separated switches from the command line, optionally extracts an
 * archive with 7z, and then runs each executable listed in an XML DataSet or a JSON array, waiting
 * for each to finish. Each child's standard output goes line by line into process.txt in the
 * application folder, and that file is read back after the child exits. Log fans each message out
 * to subscribers, the console, debug output and an appended log file. A "restart" switch stops and
 * starts a named Windows service while the switches are parsed, before any update runs. Main
 * sleeps ten seconds before returning.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Linq;

namespace ValneBex
{
    public static class Log
    {
        static Log()
        {
            Prefix = "[Update] ";
        }

        public static bool Console { get; set; }

        public static bool Debug { get; set; }

        public static string Prefix { get; set; }

        public static bool WriteToFile { get; set; }

        public static event EventHandler<LogEventArgs> Event;

        /// <summary>
        /// Raises Event with a null sender, and only when at least one handler is attached.
        /// </summary>
        static void OnEvent(string message)
        {
            if (Event != null)
                Event(null, new LogEventArgs(message));
        }

        /// <summary>
        /// The log file name comes before the params array, so callers pass it, or "", ahead of the
        /// format arguments. An empty name falls back to Event.log, and file errors are swallowed
        /// so logging never stops the update.
        /// </summary>
        public static void Write(String format, String logfile = "", params Object[] args)
        {
            String Data = String.Format(format, args);

            OnEvent(Data);

            if (Log.Console)
                System.Console.WriteLine(Data);
            if (Log.Debug)
                System.Diagnostics.Debug.WriteLine(Data);
            if (Log.WriteToFile)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(String.IsNullOrEmpty(logfile) ? "Event.log" : logfile, true))
                    {
                        // Each line is prefixed with a local timestamp such as "2024-01-31
                        // 14:05.09.123", with seconds after a dot.
                        sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm.ss.fff") + " " + Data);
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch
                { }
            }
        }
    }
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string message)
        {
            this.Message = message;
            this.TimeStamp = DateTime.Now;
        }

        public DateTime TimeStamp { get; private set; }

        public string Message { get; private set; }
    }

    class Program
    {
        static String APPDIR = String.Empty;
        static void Main(string[] args)
        {
            String xmlpath = String.Empty;
            String updatepath = String.Empty;
            APPDIR = AppDomain.CurrentDomain.BaseDirectory;

            String jsonpath = String.Empty;
                        
            Log.WriteToFile = true;
            Log.Write("Start.", "Updater.log");
            // Prefixing ";" and splitting on ";-" turns args "-x a.xml -u b.zip" into "",
            // "x;a.xml" and "u;b.zip". Each piece is then split on ";" into a switch name and its
            // value.
            String[] argarray = (";" + String.Join(";", args)).Split(new String[] { ";-" }, StringSplitOptions.None);
                        
            foreach (String arg in argarray)
            {
                if (arg != "")
                {
                    String[] argpair = arg.Split(new char[] { ';' });

                    // Switch names are matched case-insensitively, and unknown switches are
                    // ignored. A switch with no value throws IndexOutOfRange, which the try blocks
                    // log.
                    switch (argpair[0].ToLower())
                    {
                        case "x":
                            try
                            {
                                xmlpath = argpair[1];
                                Console.WriteLine("Set xmlpath : " + xmlpath);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error : {0}", "Updater.log", ex.Message);
                            }
                            break;
                        case "u":
                            try
                            {
                                updatepath = argpair[1];
                                Console.WriteLine("Set updatepath : " + updatepath);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error : {0}", "Updater.log", ex.Message);
                            }
                            break;
                        case "j":
                            try
                            {
                                jsonpath = argpair[1];
                                Console.WriteLine("Set json file path : " + jsonpath);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error : {0}", "Updater.log", ex.Message);
                            }
                            break;
                        case "restart":
                            // Runs right away during parsing, so the service restarts before any
                            // update work begins.
                            Restart(argpair[1]);
                            break;
                    }
                }
            }

            // XML plus archive takes priority. The JSON path is used only when that pair is
            // incomplete, and it receives updatepath just for logging.
            if (!String.IsNullOrEmpty(xmlpath) && !String.IsNullOrEmpty(updatepath))
            {
                ProcessUpdate(xmlpath, updatepath);
            }
            else if (!String.IsNullOrEmpty(jsonpath))
            {
                ProcessUpgrade(jsonpath, updatepath);
            }
                        
            try
            {
                Log.Write("Exiting process in 10 seconds.", "Updater.log");
                Thread.Sleep(10000);
            }
            catch
            { }
        }

        static void ProcessUpdate(String xmlfile, String updatefile)
        {
            Log.Write("Update start {0}\r\n\t\t{1}.", "Updater.log", xmlfile, updatefile);

            // The archive is extracted before the XML is read, so executables shipped in the
            // archive exist when they are launched.
            if (!String.IsNullOrEmpty(updatefile))
                ExtractZip(updatefile);

            if (!String.IsNullOrEmpty(xmlfile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(xmlfile);

                // Rows run only when the DataSet has both an "Updates" table and an "Executables"
                // table. Each row must supply "appName" and "arguments" columns.
                if (ds.Tables.Contains("Updates"))
                {
                    if (ds.Tables.Contains("Executables"))
                    {
                        foreach (DataRow dr in ds.Tables["Executables"].Rows)
                        {
                            // An exception on one row, such as a missing column or a failed start,
                            // is swallowed so the remaining rows still run.
                            try
                            {
                                String exename = Convert.ToString(dr["appName"]);
                                String argument = Convert.ToString(dr["arguments"]);

                                String output = String.Empty;

                                if (!String.IsNullOrEmpty(exename))
                                    RunLongProcess(exename, argument, ref output);
                            }
                            catch
                            { }
                        }
                    }
                }
            }

            Log.Write("Update over.", "Updater.log");
        }

        /// <summary>
        /// Blocks until the child exits and returns its exit code. The captured stdout text goes
        /// back through output.
        /// </summary>
        static int RunLongProcess(String exename, String argument, ref String output)
        {
            Log.Write("{0} {1}", "Updater.log", exename, argument);

            int exitCode = -1;

            Process proc = new Process();
            proc.StartInfo.Verb = "runas";

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            // A file of that name in the application folder is preferred. Otherwise the name is
            // passed as given for the system to resolve. Either way the child runs in the
            // application folder.
            if (File.Exists(Path.Combine(APPDIR, exename)))
            {
                proc.StartInfo.FileName = Path.Combine(APPDIR, exename);
                proc.StartInfo.WorkingDirectory = APPDIR;
            }
            else
            {
                proc.StartInfo.FileName = exename;
                proc.StartInfo.WorkingDirectory = APPDIR;
            }

            proc.StartInfo.Arguments = argument;

            // Removing the previous file leaves process.txt holding only this child's output,
            // because the handler appends.
            if (File.Exists(Path.Combine(APPDIR, "process.txt")))
                File.Delete(Path.Combine(APPDIR, "process.txt"));

            // Removing before adding guarantees a single subscription, so no line is written
            // twice.
            proc.OutputDataReceived -= Proc_OutputDataReceived;
            proc.OutputDataReceived += Proc_OutputDataReceived;
            proc.EnableRaisingEvents = true;

            proc.Start();
            proc.BeginOutputReadLine();
            // Stderr is read asynchronously but has no handler attached, so its lines are
            // discarded rather than captured.
            proc.BeginErrorReadLine();

            // WaitForExit without a timeout also waits for the redirected streams to drain, so
            // process.txt is complete before it is read.
            proc.WaitForExit();
            exitCode = proc.ExitCode;

            try
            {
                // A child that prints nothing never creates process.txt. The read then throws, and
                // the catch logs an error, but the exit code is still returned.
                using (StreamReader sr = new StreamReader(Path.Combine(APPDIR, "process.txt")))
                {
                    output = sr.ReadToEnd();
                    sr.Close();
                }

                Log.Write("Exitcode : {0} Output : {1}", "Updater.log", exitCode, output);
            }
            catch (Exception ex)
            {
                Log.Write("Error {0} while executing {1}{2}", "Updater.log", ex.Message, exename, argument);
            }

            return exitCode;
        }

        /// <summary>
        /// Opens and closes process.txt for every line so that each line is on disk before the next
        /// event arrives.
        /// </summary>
        private static void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(APPDIR, "process.txt"), true))
            {
                sw.WriteLine(e.Data);
                sw.Flush();
                sw.Close();
            }
        }

        static void ExtractZip(String zipfilepath)
        {
            try
            {
                Process extractingProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.Arguments = String.Format("x \"" + zipfilepath + "\" -r -aoa -o\"" + Path.GetDirectoryName(zipfilepath) + "\"");
                startInfo.FileName = "7z.exe";
                extractingProcess.StartInfo = startInfo;
                // Any failure to start 7z is swallowed, and 7z's exit code is not checked, so the
                // update continues either way.
                extractingProcess.Start();
                extractingProcess.WaitForExit();
            }
            catch
            { }
        }
        
        static void ProcessUpgrade(String jsonfile, String updatefile)
        {
            Log.Write("Update start {0}\r\n\t\t{1}.", "Updater.log", jsonfile, updatefile);
            if (!String.IsNullOrEmpty(jsonfile))
            {
                string jsonString = "";
                using (StreamReader sr = new StreamReader(jsonfile))
                {
                    jsonString = sr.ReadToEnd();
                    sr.Close();
                }

                if (!String.IsNullOrEmpty(jsonString))
                {
                    // Expects a JSON array of objects with "app" and "args" members, for example
                    // [{"app":"a.exe","args":"/s"}].
                    List<Executable> executables = JsonConvert.DeserializeObject<List<Executable>>(jsonString);
                    foreach (Executable execInfo in executables)
                    {
                        try
                        {
                            String exename = execInfo.app;
                            String argument = execInfo.args;
                            String output = String.Empty;

                            if (!String.IsNullOrEmpty(exename))
                                RunLongProcess(exename, argument, ref output);
                        }
                        catch
                        { }
                    }
                }
            }

            Log.Write("Update over.", "Updater.log");
        }

        static void Restart(String servicename)
        {
            try
            {
                Log.Write(" Self Restart.", "");
                // The service is matched by exact ServiceName. If no service matches, the method
                // does nothing.
                var camsService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == servicename);

                // stop and start the named service
                if (camsService != null)
                {
                    // General timespan to handle service operations
                    TimeSpan timeOut = TimeSpan.FromMilliseconds(30000);
                    Log.Write(String.Format(" Service status : {0}.", camsService.Status), "");
                    if (camsService.Status == ServiceControllerStatus.Running)
                    {
                        // A service that is not running skips the stop and is only started.
                        camsService.Stop();
                        camsService.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
                        Log.Write(String.Format(" Service status after stop : {0}.", camsService.Status), "");
                    }

                    camsService.Start();
                    // WaitForStatus throws on timeout after 30 seconds. The catch below logs the
                    // failure, and no further status is written.
                    camsService.WaitForStatus(ServiceControllerStatus.Running, timeOut);
                    Log.Write(String.Format(" Service status after start : {0}.", camsService.Status), "");
                    Log.Write(" *** Restarted Service " + servicename + " ***", "");
                }
            }
            catch (Exception ex)
            {
                Log.Write("RDP Agent check Error " + ex.Message, "");
            }
        }
    }

    /// <summary>
    /// Json.NET maps the "app" and "args" JSON keys onto these properties. A missing key leaves its
    /// property null, and a null app is skipped.
    /// </summary>
    class Executable
    {
        public string app { get; set; }
        public string args { get; set; }
    }
}
