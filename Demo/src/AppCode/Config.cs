namespace Demo.AppCode
{
    using System;
    using Demo.Service;

    /// <summary>
    /// The agent's settings in config.ini
    /// </summary>
    public class Config
    {
        public int AgentID { get; set; }
        public int RefreshCycle { get; set; }
        public string repeaterid { get; set; }
        public string ServerURL { get; set; }
        public string ActivationCode { get; set; }
        private IniFile oINIFile = null;
        /// <summary>
        /// Loads at once, so the properties hold the file's values, or the defaults, as soon as the
        /// object exists.
        /// </summary>
        public Config()
        {
            oINIFile = new IniFile(Constants.CONFIGFILE_PATH, ";");
            Refresh();
        }
        public void Refresh()
        {
            try
            {
                // A new IniFile rereads the file from disk, so edits made since the last load are
                // picked up. If anything throws, the error is logged and properties not yet
                // reached keep their old values.
                oINIFile = new IniFile(oINIFile.TheFile, ";");

                AgentID = oINIFile.GetInteger("General", "agent_id", 0, int.MinValue, int.MaxValue);
                ActivationCode = oINIFile.GetValue("General", "activation_code", "");
                ServerURL = oINIFile.GetValue("General", "server_url", "");
                repeaterid = oINIFile.GetValue("General", "repeaterid", "");
                // A missing or non-numeric refresh cycle gives 60; any value below 1 becomes 1.
                RefreshCycle = oINIFile.GetInteger("Configuration", "refresh_cycle", 60, 1, int.MaxValue);
            }
            catch (Exception e)
            {
                Program.applog.Error("Error occured while executing Refresh : " + e.Message);
            }
        }
        /// <summary>
        /// Returns the number of keys changed (0 when the value was already set), or -1 after
        /// logging an error.
        /// </summary>
        public int WritetoINI(string section, string key, string setvalue)
        {
            try
            {
                return oINIFile.SetValue(section, key, setvalue);
            }
            catch (Exception e)
            {
                Program.applog.Error("Error occured while executing WritetoINI : " + e.Message);
                return -1;
            }
        }
    }
}
