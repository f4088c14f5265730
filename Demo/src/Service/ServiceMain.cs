using System.ServiceProcess;
using Demo.AppCode;
using Demo.Remote;

namespace Demo.Service
{
    /// <summary>
    /// The agent's Windows service
    /// </summary>
    public class ServiceMain : ServiceBase
    {
        //The agent's id, server and activation code from config.ini
        public Config oAgent = null;

        private RefreshService oRefreshService = null;

        public ServiceMain()
        {
            ServiceName = "rdp-agent-service";
            // Without this, OnSessionChange is never called.
            CanHandleSessionChangeEvent = true;
        }

        public RefreshService GetRefreshService()
        {
            return oRefreshService;
        }

        protected override void OnStart(string[] args)
        {
            Program.applog.Info("Service started.");
            oAgent = new Config();
            oRefreshService = new RefreshService(oAgent);
            oRefreshService.Start();
        }

        protected override void OnStop()
        {
            // The null check covers a stop arriving before OnStart created the refresh service.
            oRefreshService?.Stop();
            Program.applog.Info("Service stopped.");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Program.applog.Info("Session change : " + changeDescription.Reason + ".");
            // Null when the mode is not WebRTC or no settings have arrived yet, so a logon then
            // does nothing.
            var webrtc = oRefreshService?.GetRDP() as WebRTC;
            if (changeDescription.Reason == SessionChangeReason.SessionLogon && webrtc != null)
                webrtc.UserSwitch();
        }
    }
}
