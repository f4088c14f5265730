using System;
using System.ServiceProcess;
using Demo.AppCode;
using log4net;

namespace Demo.Service
{
    public static class Program
    {
        //The agent's folder, ending in a separator
        public static string APPDIR = AppDomain.CurrentDomain.BaseDirectory;

        public static ILog applog = new Logwrapper().Setup("agent.log", "agent");

        public static ServiceMain oServiceMain = null;

        //Hides a value (a password) for the log
        public static string MaskString(string value, char mask)
        {
            // Null and empty come back as they are; otherwise only the length shows, e.g. "abc"
            // with '*' gives "***".
            return String.IsNullOrEmpty(value) ? value : new String(mask, value.Length);
        }

        static void Main(string[] args)
        {
            // Set before Run, because RestService reaches the server URL through
            // oServiceMain.oAgent.
            oServiceMain = new ServiceMain();
            ServiceBase.Run(oServiceMain);
        }
    }
}
