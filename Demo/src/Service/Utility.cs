using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using Demo.Win32;

namespace Demo.Service
{
    public static class Utility
    {
        //Stops the named Windows service if it runs and starts it again
        public static void RestartService(string servicename)
        {
            try
            {
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == servicename);
                if (service == null)
                {
                    Program.applog.Error("Service " + servicename + " not found.");
                    return;
                }
                // Each wait may take 30 s; if exceeded, WaitForStatus throws and the catch below
                // logs it.
                TimeSpan timeOut = TimeSpan.FromMilliseconds(30000);
                Program.applog.Info(String.Format("Service {0} status : {1}.", servicename, service.Status));
                // Only a running service is stopped first; in any other state it goes straight to
                // Start.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
                    Program.applog.Info(String.Format("Service {0} status after stop : {1}.", servicename, service.Status));
                }
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeOut);
                Program.applog.Info(String.Format("Service {0} status after start : {1}.", servicename, service.Status));
            }
            catch (Exception ex)
            {
                Program.applog.Error("Error while restarting service " + servicename + " : " + ex.Message);
            }
        }

        //The agent's folder
        public static string GetAgentHome()
        {
            Program.applog.Info("Agent home : " + Program.APPDIR);
            return Program.APPDIR;
        }

        //Milliseconds since 1970-01-01 UTC
        public static long GetMillis(DateTime time)
        {
            // E.g. 1970-01-01 00:00:01 UTC gives 1000; local times are converted first and
            // fractions dropped.
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static void KillAll(string appname)
        {
            // Matches every process with that name, given without ".exe".
            foreach (Process process in Process.GetProcessesByName(appname))
                KillAll(process.Id);
        }

        /// <summary>
        /// Errors are logged, not thrown, so a process that already exited does not stop KillAll
        /// over the others.
        /// </summary>
        public static void KillAll(int pid)
        {
            try
            {
                Process.GetProcessById(pid).Kill();
                Program.applog.Info("Ended process " + pid + ".");
            }
            catch (Exception ex)
            {
                Program.applog.Error("Error while ending process " + pid + " : " + ex.Message);
            }
        }

        //Starts the app with the service's token in the session (-1 : the active console session) on winsta0\<desktop>, returns its pid
        public static int StartApp(string appname, string apppath, string args, int sessionId = -1, string desktop = "default")
        {
            // The path is quoted so spaces survive, e.g. C:\a b\x.exe with args "-p 1" on winlogon
            // gives "\"C:\a b\x.exe\" -p 1 --logon-desktop".
            string cmdline = "\"" + apppath + "\" " + args + (desktop == "winlogon" ? " --logon-desktop" : "");
            int pid = ProcessExtensions.StartProcessAsService(cmdline, sessionId, "winsta0\\" + desktop);
            Program.applog.Info(String.Format("Started {0} on {1} pid : {2}.", appname, desktop, pid));
            return pid;
        }

        //Ends the app and starts it again as the logged-on user
        public static bool RestartApp(string appname, string apppath, string args)
        {
            // Old instances are ended first so only the new one remains.
            KillAll(appname);
            return ProcessExtensions.StartProcessAsCurrentUser(null, "\"" + apppath + "\" " + args, 0u, null, false, true);
        }

        //Runs a WMI query
        public static List<ManagementBaseObject> RunQuery(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }

        //The logged-on user's name
        public static string GetCurrentUserCmd()
        {
            // Takes the first row; a null UserName comes back as an empty string.
            return Convert.ToString(RunQuery("select * from Win32_ComputerSystem")[0]["UserName"]);
        }
    }
}
