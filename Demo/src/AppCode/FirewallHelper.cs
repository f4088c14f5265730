/*
 * Runs netsh advfirewall and icacls command lines to check for a named firewall rule, add an
 * inbound allow rule for a program, delete rules by name, and grant Users full control over a
 * directory tree. Each public method builds an argument string from inputs with double quotes
 * stripped, then passes it to RunCommand. RunCommand starts the tool hidden and appends each
 * redirected stdout line to process.txt in the application base directory through the event
 * handler. It then waits for exit and reads that file back as the output. The process.txt file is
 * shared by all calls and is deleted before each run.
 */
using log4net;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;


namespace Demo.AppCode
{
    public class FirewallHelper
    {

        /// <summary>
        /// Returns true whenever the output lacks netsh's no-match message, so empty output also
        /// yields true.
        /// </summary>
        public static bool CheckRule(string ruleName)
        {
            bool value = false;
            string Param = "advfirewall firewall show rule name=\"" + StripQuotes(ruleName) + "\"";
            string strData = string.Empty;

            RunCommand("netsh.exe", Param, ref strData);

            if (!strData.Contains("No rules match the specified criteria."))
                value = true;

            return value;
        }

        public static void AddRule(string ruleName, string appPath)
        {
            // Stripping quotes keeps either value from closing its quoted argument early.
            string Param = "advfirewall firewall add rule name=\"" + StripQuotes(ruleName) + "\" dir=in action=allow program=\"" + StripQuotes(appPath) + "\" enable=yes";
            string strData = string.Empty;
        
            RunCommand("netsh.exe", Param, ref strData);
            Service.Program.applog.Info("AddRule : " + strData);
        }

        public static void DeleteRule(string ruleName)
        {
            string Param = "advfirewall firewall delete rule name=\"" + StripQuotes(ruleName) + "\"";
            string strData = string.Empty;
        
            RunCommand("netsh.exe", Param, ref strData);
        }

        /// <summary>
        /// Base directory that holds process.txt; read once when the type initializes.
        /// </summary>
        static string APPDIR = AppDomain.CurrentDomain.BaseDirectory;

        public static void SetUserPermission(string dirpath)
        {
            // /T recurses into the tree; (OI)(CI)F gives Users full control, inherited by files
            // and subfolders.
            string argument = "\"" + StripQuotes(dirpath) + "\" /T /grant Users:(OI)(CI)F";
            string strData = string.Empty;
            Service.Program.applog.Info("setting permission : " + argument);
            RunCommand("ICACLS.EXE", argument, ref strData);

        }

        /// <summary>
        /// Null becomes an empty string; for example a"b becomes ab.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? string.Empty : value.Replace("\"", string.Empty);
        }

        private static int RunCommand(string exename, string argument, ref string output)
        {
            int result = -1;

            Process proc = new Process();
            proc.StartInfo.Verb = "runas";

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            
            proc.StartInfo.FileName = exename;
            proc.StartInfo.Arguments = argument;

            // The handler appends, so an earlier run's lines would otherwise precede this run's
            // output.
            if (File.Exists(Path.Combine(APPDIR, "process.txt")))
                File.Delete(Path.Combine(APPDIR, "process.txt"));
           
            proc.OutputDataReceived -= Proc_OutputDataReceived;
            proc.OutputDataReceived += Proc_OutputDataReceived;
            proc.EnableRaisingEvents = true;
            proc.Start();
            // Each stdout line raises OutputDataReceived on a thread-pool thread.
            proc.BeginOutputReadLine();

            // With no timeout, WaitForExit also waits for the asynchronous output to reach end of
            // stream, so process.txt is complete before it is read.
            proc.WaitForExit();
            result = proc.ExitCode;

            // If the tool printed nothing, no file exists; the exception is swallowed and output
            // keeps its incoming value.
            try
            {
                using (StreamReader sr = new StreamReader(Path.Combine(APPDIR, "process.txt")))
                {
                    output = sr.ReadToEnd();
                    sr.Close();
                }
            }
            catch { }

            return result;
        }

       
        /// <summary>
        /// Opens, appends and closes the file for every line; the final event at end of stream
        /// carries null Data, which writes an empty line.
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
    }
}
