using System;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Demo.AppCode;
using Demo.Interfaces;
using Demo.Model;
using Demo.Remote;

namespace Demo.Service
{
    /// <summary>
    /// Asks the management server for the agent's settings every refresh cycle and hands them to the remote desktop mode
    /// </summary>
    public class RefreshService
    {
        Config _config;
        IRDP _rdp = null;
        System.Timers.Timer tmrRefresh = null;
        bool running = false;

        public RefreshService(Config config)
        {
            _config = config;
        }

        public IRDP GetRDP()
        {
            return _rdp;
        }

        public void Start()
        {
            running = true;
            // RefreshCycle is in seconds, e.g. 30 gives a 30000 ms interval.
            tmrRefresh = new System.Timers.Timer(_config.RefreshCycle * 1000);
            // Fires once per arming, and each pass re-arms only when it ends, so passes never
            // overlap.
            tmrRefresh.AutoReset = false;
            tmrRefresh.Elapsed += TmrRefresh_Elapsed;
            // The first pass runs at once on the pool instead of waiting a full cycle.
            ThreadPool.QueueUserWorkItem(o => TmrRefresh_Elapsed(null, null));
        }

        public void Stop()
        {
            running = false;
            // Only valid after Start, as tmrRefresh is null before it; a pass still running sees
            // running false and does not re-arm.
            tmrRefresh.Enabled = false;
        }

        private void TmrRefresh_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                Program.applog.Info("Requesting settings from " + _config.ServerURL + ".");
                string response = new RestService().GetRDPConfig(_config.ServerURL, GetPayload());
                RDPResponse rdpresponse = JsonConvert.DeserializeObject<RDPResponse>(response);
                // The mode is chosen only from the first response that gets this far.
                if (_rdp == null)
                {
                    Program.applog.Info("Remote desktop type : " + rdpresponse.RDPType + ".");
                    if (rdpresponse.RDPType == "WebRTC")
                        _rdp = new WebRTC(_config);
                    else
                        _rdp = new UltraVNC(_config);
                }
                if (_rdp.DecodeResponse(response))
                {
                    // Picks up _config.RefreshCycle as it is after DecodeResponse.
                    tmrRefresh.Interval = _config.RefreshCycle * 1000;
                    Program.applog.Info(String.Format("Refresh cycle is now {0} s.", _config.RefreshCycle));
                }
            }
            catch (Exception ex)
            {
                Program.applog.Error("Error while refreshing settings : " + ex.Message);
            }
            // Reached after success or failure, so a failed request still schedules the next one.
            tmrRefresh.Enabled = running;
        }

        private Payload GetPayload()
        {
            return new Payload
            {
                agentId = _config.AgentID,
                agentActivationCode = _config.ActivationCode,
                hostName = Environment.MachineName,
                agentVersion = typeof(Program).Assembly.GetName().Version.ToString(),
                osPlatform = OperatingSystem.IsWindows() ? "windows" : "linux",
                osName = RuntimeInformation.OSDescription,
                architecture = RuntimeInformation.OSArchitecture.ToString()
            };
        }
    }
}
