/*
 * Keeps a remote-desktop helper program (mssa.exe) and a companion zmq.exe running under the right
 * users, uploads the session and recording files the helper leaves behind, and applies settings
 * pushed by the server. A 30-second timer drives the work. Each tick makes sure the input-control,
 * winlogon and default-desktop helper instances exist, then processes session JSON files, then
 * uploads recordings. DecodeResponse compares a server response with the cached RDPParam and the
 * INI-backed Config. When a connection setting changes, StartWithNewSession registers a fresh
 * session id as the repeater code and kills mssa, and the next tick relaunches it with arguments
 * rebuilt by GetRDPAppArgs. The methods share the cached parameters, the filewatch map, the
 * zmq_check flag and the autoconnect.lock file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Demo.AppCode;
using Demo.Model;
using Demo.Win32;
using Demo.Service;
using System.Diagnostics;


namespace Demo.Remote
{
    /// <summary>
    /// Implements IRDP. One instance owns the monitor timer and the cached helper parameters, so
    /// every method below reads and changes that shared state.
    /// </summary>
    public class WebRTC : Interfaces.IRDP
    {
        /// <summary>
        /// Supplies repeaterid, AgentID and RefreshCycle. DecodeResponse and StartWithNewSession
        /// write to it through WritetoINI followed by Refresh, so later reads see the new values.
        /// </summary>
        Config _config;
        /// <summary>
        /// Parameters last applied from the server. The first DecodeResponse compares server values
        /// against whatever RDPParam's constructor sets.
        /// </summary>
        RDPParam _rdpparam = new RDPParam();

        /// <summary>
        /// Created in the constructor. The Elapsed handler turns it off while it runs and back on
        /// afterwards.
        /// </summary>
        System.Timers.Timer tmrAppMonitor = null;
        /// <summary>
        /// Bare process name. WMI lookups append ".exe" because Win32_Process.Name includes the
        /// extension, while Process.GetProcessesByName expects the name without it.
        /// </summary>
        string rdpAppName = "mssa";

        /// <summary>
        /// All helper paths hang off APPDIR/rdpapp; the helper writes session and recording files
        /// into the two folders below it.
        /// </summary>
        string rdpAppPath = Path.Combine(Service.Program.APPDIR, "rdpapp", "mssa.exe");
        string sessionDir = Path.Combine(Service.Program.APPDIR, "rdpapp", "sessions");
        string recordingDir = Path.Combine(Service.Program.APPDIR, "rdpapp", "recordings");
        /// <summary>
        /// Static, so every WebRTC instance shares it. While it is positive, each tick decrements
        /// it, and the tick that brings it to zero kills mssa; a value of 2 kills on the second
        /// tick.
        /// </summary>
        static int checkcount = 0;
        /// <summary>
        /// Maps each session file path to the LastWriteTimeUtc seen on the previous tick, so
        /// CheckSessions can tell new or changed files from unchanged ones. An entry is removed
        /// when its file is deleted.
        /// </summary>
        private Dictionary<string, DateTime> filewatch = new Dictionary<string, DateTime>();

        string zmqPath = Path.Combine(Service.Program.APPDIR, "zmq", "zmq.exe");
        string zmqAppName = "zmq";
        /// <summary>
        /// Set by RestartZMQ. While it is true, each monitor tick starts zmq if no zmq process
        /// exists, and the flag clears once one is seen.
        /// </summary>
        bool zmq_check = false;

        /// <summary>
        /// True while RestartDesktopApp kills and relaunches the default instance, so CheckProcess
        /// does not start its own restart at the same time.
        /// </summary>
        private bool restarting_desktop_app;
        /// <summary>
        /// User name recorded when the winlogon instance is started. IsSameUser compares against
        /// it.
        /// </summary>
        public string lastloginuser = "";
        /// <summary>
        /// Built by plain concatenation rather than Path.Combine, so the file lands inside APPDIR
        /// only when APPDIR ends with a separator.
        /// </summary>
        private string StunConfigfilepath = Service.Program.APPDIR + "stunConfig.cfg";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="config"></param>
        public WebRTC(Config config)
        {
            // Stored before the timer starts, because the first tick builds helper arguments from
            // _config.repeaterid.
            _config = config;
            //Start Listener for monitoring processes
            tmrAppMonitor = new System.Timers.Timer();
            // A tick every 30,000 ms. With AutoReset left at its default, the timer keeps firing
            // until Enabled is cleared.
            tmrAppMonitor.Interval = 30 * 1000;
            tmrAppMonitor.Elapsed += TmrAppMonitor_Elapsed;
            tmrAppMonitor.Enabled = true;

            try
            {
                // The firewall rule for the helper is added only when CheckRule reports it
                // missing, so restarts do not pile up duplicate rules. Any failure here or in the
                // permission step is logged and construction continues.
                if (!FirewallHelper.CheckRule(rdpAppName))
                    FirewallHelper.AddRule(rdpAppName, rdpAppPath);
                FirewallHelper.SetUserPermission(Path.GetDirectoryName(rdpAppPath));
            }
            catch (Exception ex)
            {
                Service.Program.applog.Error("Error while setting firewall rule and permission : " + ex.Message);
            }

            // Any leftover zmq is killed before a fresh one is launched in the current user's
            // session. A failed launch is silently ignored, and RestartZMQ together with zmq_check
            // can recover it later.
            Utility.KillAll(zmqAppName);
            try
            {
                Win32.ProcessExtensions.StartProcessAsCurrentUser(zmqPath, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Monitor tick: a shutdown countdown, then process, session and recording checks.
        /// </summary>
        private void TmrAppMonitor_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabling first stops a slow tick (WMI queries, HTTP uploads) from overlapping the
            // next Elapsed event. The checks are wrapped so that the re-enable at the end is
            // always reached.
            tmrAppMonitor.Enabled = false;
            // Countdown driven by checkcount. Killing mssa at zero leaves CheckProcessNew to
            // relaunch the instances on the same tick.
            if (checkcount > 0)
            {
                Service.Program.applog.Info(string.Format("Check count = {0}.", checkcount));
                checkcount--;
                if (checkcount == 0)
                    Utility.KillAll("mssa");
            }
            try
            {
                // Order matters: instances are ensured first, then sessions, which may kill mssa
                // or switch to a new session id, then recordings. An exception in one step skips
                // the remaining steps for this tick only.
                CheckProcessNew();
                CheckSessions();
                CheckRecordings();
            }
            catch
            {
            }
            tmrAppMonitor.Enabled = true;
        }

        /// <summary>
        /// Restarts zmq with one-second pauses so the old process can exit before the new one
        /// starts. It then sets zmq_check so later ticks retry the start if zmq is still absent.
        /// </summary>
        public void RestartZMQ()
        {
            Service.Program.applog.Info("restarting zmq, starting " + zmqAppName + ".");
            Thread.Sleep(1000);
            Utility.KillAll(zmqAppName);
            Thread.Sleep(1000);
            Win32.ProcessExtensions.StartProcessAsCurrentUser(zmqPath, null);
            Service.Program.applog.Info("Started : " + zmqAppName + ".");
            zmq_check = true;
        }

        /// <summary>
        /// Launches all three helper instances with the same base arguments: the input-control
        /// instance, the instance on the winlogon desktop, and the one in the logged-on user's
        /// session. One-second gaps separate the launches.
        /// </summary>
        public void StartProcess()
        {
            // The arguments always contain --code=. CheckProcess counts that flag to decide
            // whether all three instances are alive.
            string rdpAppArgs = GetRDPAppArgs();
            //Start input control process
            Utility.StartApp(rdpAppName, rdpAppPath, rdpAppArgs + " --input-control");
            Service.Program.applog.Info("Started : " + rdpAppName + ".");
            Thread.Sleep(1000);
            //Start logon desktop process
            Utility.StartApp(rdpAppName, rdpAppPath, rdpAppArgs, -1, "winlogon");
            Service.Program.applog.Info("Started WinLogon : " + rdpAppName + ".");
            Thread.Sleep(1000);
            //Start default desktop process
            Service.Program.applog.Info(string.Format("Restarting process as user result : {0}", ProcessExtensions.StartProcessAsCurrentUser(null, "\"" + rdpAppPath + "\" " + rdpAppArgs, 0u, null, false, true)));
        }

        /// <summary>
        /// GetPID returns -1 when no helper command line contains --input-control. With
        /// killexisting true, a running instance is killed and pid is reset to -1 so the block
        /// below relaunches it; with the default false, only a missing instance is started.
        /// </summary>
        public void CheckandStartInputControl(bool killexisting = false)
        {
            string processname = rdpAppName + ".exe";
            Int32 pid = GetPID(processname, "--input-control");
            if (pid > 0 & killexisting)
            {
                Utility.KillAll(pid);
                pid = -1;
            }
            if (pid < 0)
            {
                pid = Utility.StartApp(rdpAppName, rdpAppPath, GetRDPAppArgs() + " --input-control");
                Service.Program.applog.Info(String.Format("==> Started input control process : {0} pid : {1}.", rdpAppName, pid));
                Thread.Sleep(1000);
            }
        }

        public void CheckandStartWinLogon(bool killexisting = false)
        {
            string processname = rdpAppName + ".exe";
            // The winlogon instance is found by --logon-desktop, which its launch arguments do not
            // add themselves, so the match depends on the command line the helper ends up with.
            Int32 pid = GetPID(processname, "--logon-desktop");
            if (pid > 0 & killexisting)
            {
                Utility.KillAll(pid);
                pid = -1;
            }
            if (pid < 0)
            {
                pid = Utility.StartApp(rdpAppName, rdpAppPath, GetRDPAppArgs(), -1, "winlogon");
                Service.Program.applog.Info(string.Format("==> Started winlogon process : {0} pid : {1}.", rdpAppName, pid));
                // Records the user at the time the winlogon instance starts, so a later
                // CheckandStartDefaultLogon(true) can detect a user switch.
                lastloginuser = Utility.GetCurrentUserCmd();
                Thread.Sleep(500);
            }

        }

        /// <summary>
        /// Returns false and stores the new name when the current user differs from lastloginuser;
        /// otherwise returns true. Example: last "X", current "Y" gives false, and an immediate
        /// second call gives true.
        /// </summary>
        private bool IsSameUser()
        {
            string currentuser = Utility.GetCurrentUserCmd();
            Service.Program.applog.Info("==> Last user : " + lastloginuser + " current user : " + currentuser + ".");
            if (lastloginuser != currentuser)
            {
                lastloginuser = currentuser;
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// The default instance is the helper whose command line contains --code= but neither
        /// --logon-desktop nor --input-control. With killexisting, it is killed only when
        /// IsSameUser reports a different user.
        /// </summary>
        public void CheckandStartDefaultLogon(bool killexisting = false)
        {
            string processname = rdpAppName + ".exe";
            Int32 pid = GetPID(processname, "--code=", new string[] { "--logon-desktop", "--input-control" });
            if (pid > 0 & killexisting)
            {
                if (!IsSameUser())
                {
                    Utility.KillAll(pid);
                    pid = -1;
                }
            }
            if (pid < 0)
            {
                // Starts the default instance in the active user's session, with the quoted exe
                // path followed by the current arguments as the command line.
                Service.Program.applog.Info(string.Format("Restarting process as user result : {0}", ProcessExtensions.StartProcessAsCurrentUser(null, "\"" + rdpAppPath + "\" " + GetRDPAppArgs(), 0u, null, false, true)));
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added for a quote would itself be doubled. Example: a'b\c becomes a\'b\\c.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Builds a WQL query on Win32_Process. LIKE with % on both sides matches args anywhere in
        /// the command line. Only the first returned row's ProcessId is used. Any exception, such
        /// as from indexing an empty result, leaves the -1 default.
        /// </summary>
        public int GetPID(string processname, string args)
        {
            int appprocessid = -1;
            string query = "select * from Win32_Process where Name ='" + EscapeWql(processname) + "'";
            if (!String.IsNullOrEmpty(args))
                query += " and  CommandLine like '%" + EscapeWql(args) + "%'";
            try
            {
                appprocessid = Convert.ToInt32(Utility.RunQuery(query)[0]["ProcessId"]);
            }
            catch
            {
                Console.WriteLine("No process running query '" + query + "'");
            }
            return appprocessid;
        }
        /// <summary>
        /// Same lookup with one "NOT CommandLine like" clause per excluded argument. Example:
        /// ("mssa.exe", "--code=", {"--logon-desktop"}) selects helpers that carry --code= but not
        /// --logon-desktop. Failures are logged and return -1.
        /// </summary>
        public static int GetPID(string processname, string args, string[] notargs)
        {
            int appprocessid = -1;
            string query = "select * from Win32_Process where Name ='" + EscapeWql(processname) + "'";
            if (!String.IsNullOrEmpty(args))
                query += " and  CommandLine like '%" + EscapeWql(args) + "%'";
            foreach (var item in notargs)
            {
                query += " and NOT CommandLine like '%" + EscapeWql(item) + "%'";
            }
            try
            {
                appprocessid = Convert.ToInt32(Utility.RunQuery(query)[0]["ProcessId"]);
            }
            catch (Exception ex)
            {
                Service.Program.applog.Info("No process running query '" + query + "' error : " + ex.Message);
            }
            return appprocessid;
        }

        /// <summary>
        /// Enumerates every process and, for each mssa.exe that is neither the input-control nor
        /// the logon instance, kills it and relaunches the default instance as the current user.
        /// Returns the last such pid, or 0 if none was found.
        /// </summary>
        public int RestartDesktopApp()
        {
            string processname = rdpAppName + ".exe";
            int appprocessid = 0;

            try
            {
                ManagementClass processClass = new ManagementClass("Win32_Process");     // get processes

                foreach (ManagementObject mo in processClass.GetInstances())              //enumerate all processes
                {
                    try
                    {
                        // Equals is exact and case-sensitive against "mssa.exe". A process whose
                        // Name or CommandLine cannot be read throws, and the per-process catch
                        // skips it.
                        if (mo["Name"].Equals(processname))                               //find running instance of the process
                        {
                            string p = Convert.ToString(mo["CommandLine"]);
                            if (!p.Contains("--input-control") && !p.Contains("--logon-desktop"))
                            {
                                appprocessid = Convert.ToInt32(mo["ProcessId"]);
                                System.Diagnostics.Process appProcess = System.Diagnostics.Process.GetProcessById(appprocessid);

                                if (appProcess != null)
                                {
                                    // Up to three attempts. An exception from Kill or from the
                                    // relaunch uses one attempt, and success sets the counter to
                                    // 0. The finally below clears the flag even when all attempts
                                    // fail.
                                    int retrycount = 3;
                                    while (retrycount > 0)
                                    {
                                        try
                                        {
                                            restarting_desktop_app = true;
                                            appProcess.Kill();                                         //try to kill the process

                                            Service.Program.applog.Info(string.Format("{0} {1} [{2}]", appprocessid, mo["Name"], p));
                                            Service.Program.applog.Info(String.Format("Restarting process as user result : {0}", ProcessExtensions.StartProcessAsCurrentUser(null, "\"" + rdpAppPath + "\" " + GetRDPAppArgs(), 0u, null, false, true)));
                                            retrycount = 0;
                                            restarting_desktop_app = false;
                                        }
                                        catch
                                        {
                                            retrycount--;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    finally { restarting_desktop_app = false; }
                }
            }
            catch (Exception c)
            {
                Console.WriteLine("Error while starting process." + c.ToString());
            }

            return appprocessid;
        }

        /// <summary>
        /// Returns one command-line string per process with exactly this name, including the
        /// extension. Convert.ToString turns an unreadable (null) command line into "". Per-process
        /// errors are skipped, and a WMI failure returns whatever was collected so far.
        /// </summary>
        private List<string> GetProcessArguments(string processName)
        {
            string _return = string.Empty;
            List<string> lstProcess = new List<string>();
            try
            {
                ManagementClass processClass = new ManagementClass("Win32_Process");     // get processes

                foreach (ManagementObject mo in processClass.GetInstances())              //enumerate all processes
                {
                    try
                    {
                        if (mo["Name"].Equals(processName))                               //find running instance of the process
                        {
                            Console.WriteLine(mo["Name"] + " [" + mo["CommandLine"] + "]");
                            _return = Convert.ToString(mo["CommandLine"]);                        //fetch command line arguments
                            lstProcess.Add(_return);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception c)
            {
                Console.WriteLine("Error while starting process." + c.ToString());
            }

            return lstProcess;
        }

        /// <summary>
        /// Case-insensitive substring search that stops at the first command line containing arg. A
        /// null or empty list gives false.
        /// </summary>
        private bool IsProcessRunningWithArg(List<string> lstProcesses, string arg)
        {
            bool _processFound = false;
            try
            {
                if (lstProcesses?.Count > 0)
                {
                    foreach (string item in lstProcesses)
                    {
                        int index = item.IndexOf(arg, StringComparison.OrdinalIgnoreCase);
                        if (index == -1)
                            continue;
                        else
                        {
                            _processFound = true;
                            break;
                        }
                    }
                }
            }
            catch { }
            return _processFound;
        }

        /// <summary>
        /// Counts command lines containing arg, ignoring case. Example: three helper lines that
        /// each hold "--code=" give 3.
        /// </summary>
        private int NumberOfProcessRunningWithArgument(List<string> lstProcesses, string arg)
        {
            int _processFoundCount = 0;
            try
            {
                if (lstProcesses?.Count > 0)
                {
                    foreach (string item in lstProcesses)
                    {
                        int index = item.IndexOf(arg, StringComparison.OrdinalIgnoreCase);
                        if (index == -1)
                            continue;
                        else
                        {
                            _processFoundCount++;
                        }
                    }
                }
            }
            catch { }
            return _processFoundCount;
        }

        /// <summary>
        /// Older monitor step. It handles zmq like CheckProcessNew, then treats fewer than three
        /// --code= helpers as a broken set: it kills every helper and starts all three again,
        /// unless RestartDesktopApp is mid-restart.
        /// </summary>
        private void CheckProcess()
        {
            try
            {
                if (zmq_check)
                {
                    Process[] pn = Process.GetProcessesByName(zmqAppName);
                    if ((pn == null || pn.Length == 0))
                    {
                        Service.Program.applog.Info("Starting : " + zmqAppName + ".");
                        ProcessExtensions.StartProcessAsCurrentUser(zmqPath, null);
                    }
                    else
                        zmq_check = false;
                }

                //Required arg 
                List<string> processes = GetProcessArguments("mssa.exe");
                int numberofprocess = NumberOfProcessRunningWithArgument(processes, "--code=");

                if (numberofprocess < 3 && restarting_desktop_app == false)
                {
                    Service.Program.applog.Info($"process Argument count : {processes?.Count}.");
                    Service.Program.applog.Info($"Number Of Process Running count : {numberofprocess}.");
                    KillAllExistingProcess();

                    Service.Program.applog.Info("process not running starting " + rdpAppName + ".");
                    StartProcess();
                }
            }
            catch { }
        }

        /// <summary>
        /// Kills every process named mssa, up to three passes. A pass in which any Kill throws is
        /// repeated; a pass with no failures, or with no processes at all, ends the loop.
        /// </summary>
        private void KillAllExistingProcess()
        {
            int i = 3;
            while (i > 0)
            {
                var killFailed = false;
                try
                {
                    Process[] pn = Process.GetProcessesByName(rdpAppName);
                    foreach (Process item in pn)
                    {
                        try
                        {
                            item.Kill();
                        }
                        catch { killFailed = true; }
                    }
                    if (killFailed)
                        i--;
                    else
                        i = 0;
                }
                catch { i--; }
            }
        }
        /// <summary>
        /// Handles session JSON files written by the helper. A new or changed file is uploaded, and
        /// deleted once uploaded with a nonzero endTime. An unchanged file is checked against the
        /// 90-minute limit instead. Per-file errors are swallowed so one bad file does not block
        /// the rest.
        /// </summary>
        private void CheckSessions()
        {
            if (Directory.Exists(sessionDir))
            {
                var updated2server = false;
                foreach (string f in Directory.GetFiles(sessionDir))
                {
                    bool sent = false, updatecall = false;
                    try
                    {
                        using (StreamReader sr = new StreamReader(f))
                        {
                            FileInfo fi = new FileInfo(f);
                            // First sight of a file records its write time and marks it for
                            // upload.
                            if (!filewatch.ContainsKey(f))
                            {
                                filewatch[f] = fi.LastWriteTimeUtc;
                                updatecall = true;
                            }
                            else
                            {
                                // A changed write time means the helper updated the session, so it
                                // is uploaded again and the new time remembered.
                                if (filewatch[f] != fi.LastWriteTimeUtc)
                                {
                                    updatecall = true;
                                    filewatch[f] = fi.LastWriteTimeUtc;
                                }
                                else
                                {
                                    // An unchanged file means no activity since the last tick. It
                                    // is read only to test the session length.
                                    var strdata = sr.ReadToEnd();
                                    sr.Close();
                                    sessionDetail sessiondetail = JsonConvert.DeserializeObject<sessionDetail>(strdata);
                                    // When the session exceeds the limit, CheckMaxSession sets
                                    // endTime through the ref. The helper is killed, and the
                                    // closed record is sent and deleted only if the server accepts
                                    // it.
                                    if (CheckMaxSession(sessiondetail.startTime, ref sessiondetail))
                                    {
                                        Utility.KillAll("mssa");
                                        RestService rs = new RestService();
                                        if (rs.SendSessionDetails(sessiondetail) > 0)
                                        {
                                            try
                                            {
                                                File.Delete(f);
                                                filewatch.Remove(f);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                            // Upload path for new or changed files. SendSessionDetails returning
                            // more than 0 counts as sent.
                            if (updatecall)
                            {
                                var strdata = sr.ReadToEnd();
                                sr.Close();
                                sessionDetail sessiondetail = JsonConvert.DeserializeObject<sessionDetail>(strdata);
                                RestService rs = new RestService();
                                if (rs.SendSessionDetails(sessiondetail) > 0)
                                    sent = true;
                                // Only finished sessions (endTime > 0) are deleted. An open
                                // session stays on disk and is resent each time its file changes.
                                if (sent && sessiondetail.endTime > 0)
                                {
                                    try
                                    {
                                        File.Delete(f);
                                        filewatch.Remove(f);
                                        updated2server = true;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Runs once per tick after any finished session was removed, so the next
                // connection gets a fresh session id.
                if (updated2server)
                    StartWithNewSession();
            }
        }
        /// <summary>
        /// start and the current time are both in GetMillis units. The limit is 90 × 60 × 1000 =
        /// 5,400,000 ms. Example: start 1,000,000 and now 6,500,000 give a difference of 5,500,000,
        /// so it returns true and endTime becomes now.
        /// </summary>
        private bool CheckMaxSession(long start, ref sessionDetail sd, int MaxSessionMinute = 90)
        {
            bool _return = false;
            _return = Utility.GetMillis(DateTime.Now) - start > (MaxSessionMinute * 60 * 1000);
            if (_return)
            {
                sd.endTime = Utility.GetMillis(DateTime.Now);
                Service.Program.applog.Info(string.Format("Endtime updated {0}.", sd.endTime));
            }
            return _return;
        }

        /// <summary>
        /// Each file in the recordings folder is named by its session id (name without extension)
        /// and uploaded with the agent id. Only a successful upload deletes it, so failures retry
        /// on later ticks.
        /// </summary>
        private void CheckRecordings()
        {
            try
            {
                if (Directory.Exists(recordingDir))
                {
                    foreach (string f in Directory.GetFiles(recordingDir))
                    {
                        Service.Program.applog.Info("Recording file '" + f + "' found.");
                        bool success = false;
                        RestService rs = new RestService();
                        var sessionid = Path.GetFileNameWithoutExtension(f);
                        success = rs.SendRecordedSession(sessionid, Program.oServiceMain.oAgent.AgentID, f);
                        if (success)
                        {
                            try
                            {
                                File.Delete(f);
                            }
                            catch (Exception ex)
                            {
                                Service.Program.applog.Error("Error while deleting recording file : '" + f + "' Error : " + ex.Message + ".");
                            }
                        }

                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Applies a server response. Returns true only when the refresh cycle changed. An agent id
        /// change is written to the INI and the in-memory agent without asking for a restart. Any
        /// change to host, port, confirmation, repeater id, recording, indication or STUN triggers
        /// StartWithNewSession.
        /// </summary>
        public bool DecodeResponse(string response)
        {
            bool restartrequired = false;

            RDPResponse _rdpresponse = JsonConvert.DeserializeObject<RDPResponse>(response);


            // AgentID is persisted under General/agent_id and also copied to the running agent, so
            // later uploads and session ids use it at once.
            if (_config.AgentID != _rdpresponse.AgentID)
            {
                Service.Program.applog.Info(String.Format("updating Agent ID current value {0} set value : {1}", _config.AgentID, _rdpresponse.AgentID));
                _config.WritetoINI("General", "agent_id", Convert.ToString(_rdpresponse.AgentID));
                _config.Refresh();

                Program.oServiceMain.oAgent.AgentID = _rdpresponse.AgentID;
            }
            if (_config.RefreshCycle != _rdpresponse.RefreshCycle)
            {
                Service.Program.applog.Info(String.Format("updating Refresh Cycle current value {0} set value : {1}", _config.RefreshCycle, _rdpresponse.RefreshCycle));
                _config.WritetoINI("Configuration", "refresh_cycle", Convert.ToString(_rdpresponse.RefreshCycle));
                _config.Refresh();
                restartrequired = true;
            }

            bool iseffected = false;
            // Host, port, queryAccept, alwaysRecording, sessionIndication and enableStun live only
            // in memory in _rdpparam, and the first response after start fills them.
            if (_rdpparam.host != _rdpresponse.RDPParameters.host)
            {
                Service.Program.applog.Info("updating host current value " + _rdpparam.host + " set value : " + _rdpresponse.RDPParameters.host);
                _rdpparam.host = _rdpresponse.RDPParameters.host;
                iseffected = true;
            }

            if (_rdpparam.port != _rdpresponse.RDPParameters.port)
            {
                Service.Program.applog.Info(string.Format("updating port current value {0} set value : {1}", _rdpparam.port, _rdpresponse.RDPParameters.port));
                _rdpparam.port = _rdpresponse.RDPParameters.port;
                iseffected = true;
            }

            if (_rdpparam.queryAccept != _rdpresponse.RDPParameters.queryAccept)
            {
                Service.Program.applog.Info(String.Format("updating QueryAccess current value {0} set value : {1}", _rdpparam.queryAccept, _rdpresponse.RDPParameters.queryAccept));
                _rdpparam.queryAccept = _rdpresponse.RDPParameters.queryAccept;
                iseffected = true;
            }

            // The repeater id is compared with the INI value, not _rdpparam. If
            // TryUpdateNewSession then succeeds, StartWithNewSession overwrites this value with a
            // newly generated session id.
            if (_config.repeaterid != _rdpresponse.RDPParameters.repeaterId)
            {
                Service.Program.applog.Info("updating Repeater ID current value " + _config.repeaterid + " set value : " + _rdpresponse.RDPParameters.repeaterId);
                _config.WritetoINI("General", "repeaterid", _rdpresponse.RDPParameters.repeaterId);
                _config.Refresh();
                iseffected = true;
            }

            if (_rdpparam.alwaysRecording != _rdpresponse.RDPParameters.alwaysRecording)
            {
                Service.Program.applog.Info(String.Format("updating recording option current value {0} set value : {1}", _rdpparam.alwaysRecording, _rdpresponse.RDPParameters.alwaysRecording));
                _rdpparam.alwaysRecording = _rdpresponse.RDPParameters.alwaysRecording;
                iseffected = true;
            }

            if (_rdpparam.sessionIndication != _rdpresponse.RDPParameters.sessionIndication)
            {
                Service.Program.applog.Info(string.Format("updating session indication option current value {0} set value : {1}", _rdpparam.sessionIndication, _rdpresponse.RDPParameters.sessionIndication));
                _rdpparam.sessionIndication = _rdpresponse.RDPParameters.sessionIndication;
                iseffected = true;
            }


            // The STUN file is deleted whenever the server reports STUN off, even if the cached
            // value already matched.
            if (_rdpresponse.RDPParameters.enableStun == false)
            {
                try
                {
                    if (File.Exists(StunConfigfilepath))
                        File.Delete(StunConfigfilepath);
                }
                catch { }
            }
            if (_rdpparam.enableStun != _rdpresponse.RDPParameters.enableStun)
            {
                Service.Program.applog.Info(String.Format("updating stun server configuration current value {0} set value : {1}", _rdpparam.enableStun, _rdpresponse.RDPParameters.enableStun));
                // Turning STUN on fetches the configuration from the server and saves it
                // encrypted. Turning it off relies on the deletion above.
                if (_rdpresponse.RDPParameters.enableStun == true)
                {
                    string stundata = new RestService().GetStunConfig(Program.oServiceMain.oAgent);
                    SaveStunConfig(stundata);
                }
                _rdpparam.enableStun = _rdpresponse.RDPParameters.enableStun;
                iseffected = true;
            }


            if (iseffected)
            {
                StartWithNewSession();
            }

            return restartrequired;
        }

        /// <summary>
        /// Builds the helper's arguments; some flags are the inverse of their settings. Example:
        /// host h, repeaterid 123, queryAccept false, alwaysRecording true, sessionIndication true
        /// and no lock file give "-- --host=h --code=123 --ask-confirmation --auto-record".
        /// </summary>
        private string GetRDPAppArgs()
        {
            string appargs = "-- --host=" + _rdpparam.host + " --code=" + _config.repeaterid;
            appargs += _rdpparam.queryAccept ? "" : " --ask-confirmation";
            appargs += _rdpparam.alwaysRecording ? " --auto-record" : "";
            appargs += _rdpparam.sessionIndication ? "" : " --disable-session-indication";
            // Only the lock file's presence matters; AutoConnectLock creates it and
            // ResetAutoConnectLock or AutoConnectLock(false) remove it.
            if (File.Exists(Path.Combine(Service.Program.APPDIR, "autoconnect.lock")))
                appargs += " --auto-connect";
            return appargs;
        }
        /// <summary>
        /// Restarts the helper with the current arguments through Utility.RestartApp.
        /// </summary>
        public void UserSwitch()
        {
            Utility.RestartApp(rdpAppName, rdpAppPath, GetRDPAppArgs());
        }


        /// <summary>
        /// Concatenates the agent id and the millisecond value as decimal text. Example: agent 42
        /// and 123456 give "42123456".
        /// </summary>
        public string GetNewSession(int agentid)
        {
            var m = Utility.GetMillis(DateTime.Now);
            var sessionid = string.Format("{0}{1}", agentid, m);
            return sessionid;
        }
        /// <summary>
        /// The new id is written to the ref argument before the server call, so the caller receives
        /// it even when UpdateSession returns false.
        /// </summary>
        public bool TryUpdateNewSession(ref string newsessionid)
        {
            newsessionid = GetNewSession(Program.oServiceMain.oAgent.AgentID);
            return new RestService().UpdateSession(Program.oServiceMain.oAgent.ServerURL, Program.oServiceMain.oAgent.AgentID, newsessionid);
        }
        /// <summary>
        /// The repeater id changes only if the server accepted the new session. The lock removal
        /// and the kill happen either way, so the next tick relaunches the helpers with the current
        /// --code and without --auto-connect.
        /// </summary>
        public void StartWithNewSession()
        {
            var newsessionid = string.Empty;
            if (TryUpdateNewSession(ref newsessionid))
            {
                Service.Program.applog.Info("updating Repeater ID current value " + _config.repeaterid + " set value : " + newsessionid);
                _config.WritetoINI("General", "repeaterid", newsessionid);
                _config.Refresh();
            }
            ResetAutoConnectLock();
            Utility.KillAll("mssa");
        }

        /// <summary>
        /// Deletes autoconnect.lock if present and logs the result. Errors are logged or swallowed
        /// and never thrown.
        /// </summary>
        private void ResetAutoConnectLock()
        {
            try
            {
                var fname = Path.Combine(Service.Program.APPDIR, "autoconnect.lock");
                if (File.Exists(fname))
                {
                    Service.Program.applog.Info("autoconnect lock found.");
                    try
                    {
                        File.Delete(fname);
                        Service.Program.applog.Info("autoconnect lock removed.");
                    }
                    catch (Exception ex)
                    {
                        Service.Program.applog.Error("Error while removing autoconnect " + ex.Message + ".");
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Timer version of the process check. It handles zmq as CheckProcess does, then checks
        /// each of the three helper instances on its own instead of counting them, so only the
        /// missing ones are started.
        /// </summary>
        private void CheckProcessNew()
        {
            try
            {
                if (zmq_check)
                {
                    Process[] pn = Process.GetProcessesByName(zmqAppName);
                    if ((pn == null || pn.Length == 0))
                    {
                        Service.Program.applog.Info("Starting : " + zmqAppName + ".");
                        ProcessExtensions.StartProcessAsCurrentUser(zmqPath, null);
                    }
                    else
                        zmq_check = false;
                }
                CheckandStartInputControl();
                CheckandStartWinLogon();
                CheckandStartDefaultLogon();
            }
            catch { }
        }

        /// <summary>
        /// Asks for a connection by writing the start-rdp line to zmq/rdp.txt. Errors are ignored.
        /// </summary>
        public void RDP_CONNECT()
        {
            try
            {
                send_start_rdp(Path.Combine(Service.Program.APPDIR, "zmq", "rdp.txt"));
            }
            catch { }
        }

        private void send_start_rdp(string path)
        {
            try
            {
                // StreamWriter(path) creates or truncates the file, so it holds only the latest
                // command.
                using (var zmqSWriter = new StreamWriter(path))
                {
                    zmqSWriter.WriteLine("start-rdp");
                    zmqSWriter.Flush();
                    zmqSWriter.Close();
                }
            }
            catch { }
        }
        /// <summary>
        /// Acts only when the refresh service and its RDP object exist. It restarts zmq, writes
        /// start-rdp, then creates autoconnect.lock so helpers launched afterwards get
        /// --auto-connect.
        /// </summary>
        private void Execute_RDPConnect()
        {
            var rfsrv = Service.Program.oServiceMain.GetRefreshService();
            if (rfsrv != null)
            {
                var rdp = rfsrv.GetRDP();
                if (rdp != null)
                {
                    Service.Program.applog.Info(" ===> On request starting RDP and zmq process.");
                    RestartZMQ();
                    RDP_CONNECT();
                    AutoConnectLock(true);
                }
            }
        }
        /// <summary>
        /// Kills the helpers and removes the lock, so the next monitor tick relaunches them without
        /// --auto-connect.
        /// </summary>
        private void Execute_RDPDisConnect()
        {
            try
            {
                Utility.KillAll("mssa");
                AutoConnectLock(false);
            }
            catch (Exception ex)
            {
                Service.Program.applog.Error(" Error while processing rdp disconnect message : " + ex.Message + ".");
            }
        }
        /// <summary>
        /// true creates or overwrites autoconnect.lock; its text is never read, only its existence.
        /// false deletes it if present.
        /// </summary>
        private void AutoConnectLock(bool setlock)
        {
            try
            {
                var fname = Path.Combine(Service.Program.APPDIR, "autoconnect.lock");
                if (setlock)
                {
                    try
                    {
                        using (var zmqSWriter = new StreamWriter(fname))
                        {
                            zmqSWriter.WriteLine("autoconnect");
                            zmqSWriter.Flush();
                            zmqSWriter.Close();
                        }
                    }
                    catch { }
                }
                else
                {
                    if (File.Exists(fname))
                    {
                        Service.Program.applog.Info("autoconnect lock found.");
                        try
                        {
                            File.Delete(fname);
                            Service.Program.applog.Info("autoconnect lock removed.");
                        }
                        catch (Exception ex)
                        {
                            Service.Program.applog.Error("Error while removing autoconnect " + ex.Message + ".");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Service.Program.applog.Error(string.Format("Error while executing ({0}) autoconnect {1}.", setlock, ex.Message));
            }
        }

        /// <summary>
        /// The key text is the prefix, then the activation code, then "-", padded with '1' to 32
        /// characters. Its ASCII bytes form a 32-byte key only when that text is at most 32
        /// characters, since PadRight never truncates. The result is written as Base64, overwriting
        /// any earlier file.
        /// </summary>
        private void SaveStunConfig(string stundata)
        {
            try
            {
                var stunkey = ("<AES_KEY_PREFIX>" + Service.Program.oServiceMain.oAgent.ActivationCode + "-").PadRight(32, '1');
                var key = Encoding.ASCII.GetBytes(stunkey);
                var IV = Encoding.ASCII.GetBytes("<IV_PLACEHOLDER>");

                Service.Program.applog.Info("saving stun server data : " + StunConfigfilepath);
                var encrypted = Convert.ToBase64String(Encrypt(stundata, key, IV));
                using (StreamWriter fw = new StreamWriter(StunConfigfilepath))
                {
                    fw.Write(encrypted);
                    fw.Flush();
                    fw.Close();
                }
            }
            catch (Exception ex)
            {
                Service.Program.applog.Error("Error while saving stun server data : " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to Crypto.Encrypt with the caller's key and IV.
        /// </summary>
        static byte[] Encrypt(string input, byte[] key, byte[] IV)
        {
            return Crypto.Encrypt(input, key, IV);
        }

        /// <summary>
        /// Reads the whole file as raw bytes and hands them to Crypto.Decrypt with the given key
        /// and IV.
        /// </summary>
        static string DecryptFromFile(string filename, byte[] key, byte[] IV)
        {
            byte[] input = null;
            using (var fw = File.Open(filename, FileMode.Open))
            using (var br = new BinaryReader(fw, Encoding.UTF8))
            {
                // One ReadBytes call over the full stream length, cast to int, so the file must
                // fit in a single array.
                input = br.ReadBytes((int)br.BaseStream.Length);
            }

            return Crypto.Decrypt(input, key, IV);
        }



    }
}
