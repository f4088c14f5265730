// Stand-in for the Windows service host (System.ServiceProcess.ServiceBase) on machines without Windows:
// Run calls OnStart, waits for Ctrl+C or SIGTERM, then calls OnStop. There are no session changes here,
// so OnSessionChange is never called.
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum SessionChangeReason { ConsoleConnect = 1, ConsoleDisconnect, RemoteConnect, RemoteDisconnect, SessionLogon, SessionLogoff, SessionLock, SessionUnlock, SessionRemoteControl }

    public struct SessionChangeDescription
    {
        public SessionChangeReason Reason { get; }
    }

    public class ServiceBase
    {
        public string ServiceName { get; set; }

        public bool CanHandleSessionChangeEvent { get; set; }

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        protected virtual void OnSessionChange(SessionChangeDescription changeDescription) { }

        public static void Run(ServiceBase service)
        {
            var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> handler = context => { context.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, handler))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler))
            {
                service.OnStart(new string[0]);
                stop.Wait();
                service.OnStop();
            }
        }
    }
}
