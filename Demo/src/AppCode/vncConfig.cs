/*
 * Holds the settings of one INI configuration file as typed properties and lets callers write
 * changes back to that file. The constructor passes a fixed path to InitFromINI, which opens the
 * file only if it exists and then calls Refresh. Refresh reopens the file and copies each key from
 * the "admin", "ultravnc", "admin_auth" and "poll" sections into the property of the same name.
 * The private oINIFile is the shared state: Refresh, WritetoINI and DeleteKey all go through it,
 * and while it is null the two write methods return -1. Every method catches its own exceptions
 * and logs them through Program.applog instead of throwing.
 */
namespace Demo.AppCode
{
    using System;
    using System.IO;
    using Demo.Service;
    /// <summary>
    /// Setting a property only changes the value in memory. Nothing is written back to the file,
    /// and the next Refresh overwrites the value with what the file holds.
    /// </summary>
    public class vncConfig
    {
        /// <summary>
        /// Integer settings fall back to 0 when their key is absent, because every GetInteger call
        /// in Refresh passes 0 as the fallback. Callers therefore cannot tell a missing key from an
        /// explicit 0.
        /// </summary>
        public int IdleTimeout { get; set; }
        public int AllowLoopback { get; set; }
        public int LoopbackOnly { get; set; }
        public int QueryTimeout { get; set; }
        public int RemoveWallpaper { get; set; }
        public int DebugMode { get; set; }
        public int MSLogonRequired { get; set; }
        public int LocalInputsDisabled { get; set; }
        public int FileTransferEnabled { get; set; }
        public int UseRegistry { get; set; }
        public int AutoPortSelect { get; set; }
        public int NewMSLogon { get; set; }
        public int Secure { get; set; }
        public int SendExtraMouse { get; set; }
        public int RemoveAero { get; set; }
        public int secondary { get; set; }
        public int Avilog { get; set; }
        /// <summary>
        /// String settings fall back to an empty string when their key is absent. Until a Refresh
        /// has actually read the file, they are null.
        /// </summary>
        public string path { get; set; }
        public string accept_reject_mesg { get; set; }
        public int DebugLevel { get; set; }
        public int DisableTrayIcon { get; set; }
        public int rdpmode { get; set; }
        public int UseDSMPlugin { get; set; }
        public int AuthRequired { get; set; }
        public int ConnectPriority { get; set; }
        public int AllowShutdown { get; set; }
        public int AllowProperties { get; set; }
        public int InputsEnabled { get; set; }
        public int AllowInjection { get; set; }
        public int clearconsole { get; set; }
        public int HTTPConnect { get; set; }
        public int AllowEditClients { get; set; }
        public int FTUserImpersonation { get; set; }
        public int BlankMonitorEnabled { get; set; }
        public int KeepAliveInterval { get; set; }
        public int SocketConnect { get; set; }
        public int BlankInputsOnly { get; set; }
        public int DefaultScale { get; set; }
        public int primary { get; set; }
        public int PortNumber { get; set; }
        public int HTTPPortNumber { get; set; }
        public int QueryIfNoLogon { get; set; }
        public int IdleInputTimeout { get; set; }
        public int QuerySetting { get; set; }
        public int QueryDisableTime { get; set; }
        public int QueryAccept { get; set; }
        public int LockSetting { get; set; }
        public int kickrdp { get; set; }
        public int EnableJapInput { get; set; }
        public int EnableUnicodeInput { get; set; }
        public int EnableWin8Helper { get; set; }
        public int FileTransferTimeout { get; set; }
        /// <summary>
        /// Read from "admin" like the settings above. passwd and passwd2 below come from the
        /// "ultravnc" section and are kept as the raw text GetValue returns; this class does no
        /// conversion on them.
        /// </summary>
        public string service_commandline { get; set; }
        public string passwd { get; set; }
        public string passwd2 { get; set; }
        /// <summary>
        /// port is read from the "ultravnc" section, while PortNumber above is read from "admin".
        /// They are separate keys, and Refresh never reconciles them.
        /// </summary>
        public int port { get; set; }
        /// <summary>
        /// The three locdom values are read from the "admin_auth" section.
        /// </summary>
        public int locdom1 { get; set; }
        public int locdom2 { get; set; }
        public int locdom3 { get; set; }
        /// <summary>
        /// Every setting from PollFullScreen through SingleWindow is read from the "poll" section.
        /// </summary>
        public int PollFullScreen { get; set; }
        public int MaxCpu { get; set; }
        public int TurboMode { get; set; }
        public int PollUnderCursor { get; set; }
        public int PollForeground { get; set; }
        public int OnlyPollConsole { get; set; }
        public int OnlyPollOnEvent { get; set; }
        public int EnableDriver { get; set; }
        public int EnableHook { get; set; }
        public int EnableVirtual { get; set; }
        public int SingleWindow { get; set; }
        /// <summary>
        /// Null until InitFromINI finds an existing file. If that file is missing, it stays null
        /// until Refresh opens the file at CONFIGFILE_PATH, and until then WritetoINI and DeleteKey
        /// return -1.
        /// </summary>
        private IniFile oINIFile = null;
        /// <summary>
        /// Loading happens during construction, so a missing file still yields a usable instance.
        /// In that case the integer properties are 0, the string properties are null, and only an
        /// error is logged.
        /// </summary>
        public vncConfig()
        {
            InitFromINI(Constants.VNC_CONFIG_PATH);
        }
        /// <summary>
        /// Reads values only when oINIFile is already set. When it is null, the call just opens the
        /// file at Constants.CONFIGFILE_PATH and leaves the properties unchanged, so a second call
        /// is what actually loads values from that file.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (oINIFile != null)
                {
                    // Builds a new IniFile from the same file name (TheFile) on each call rather
                    // than reusing the old object, so the reads below go through a freshly opened
                    // object for that file.
                    oINIFile = new IniFile(oINIFile.TheFile, ";");

                    // Each read passes 0 as the fallback and the full int range as bounds, so the
                    // bounds exclude no value. For example, IdleTimeout=30 in the file yields 30,
                    // while a missing IdleTimeout key yields 0.
                    IdleTimeout = oINIFile.GetInteger("admin", "IdleTimeout", 0, int.MinValue, int.MaxValue);
                    AllowLoopback = oINIFile.GetInteger("admin", "AllowLoopback", 0, int.MinValue, int.MaxValue);
                    LoopbackOnly = oINIFile.GetInteger("admin", "LoopbackOnly", 0, int.MinValue, int.MaxValue);
                    QueryTimeout = oINIFile.GetInteger("admin", "QueryTimeout", 0, int.MinValue, int.MaxValue);
                    RemoveWallpaper = oINIFile.GetInteger("admin", "RemoveWallpaper", 0, int.MinValue, int.MaxValue);
                    DebugMode = oINIFile.GetInteger("admin", "DebugMode", 0, int.MinValue, int.MaxValue);
                    MSLogonRequired = oINIFile.GetInteger("admin", "MSLogonRequired", 0, int.MinValue, int.MaxValue);
                    LocalInputsDisabled = oINIFile.GetInteger("admin", "LocalInputsDisabled", 0, int.MinValue, int.MaxValue);
                    FileTransferEnabled = oINIFile.GetInteger("admin", "FileTransferEnabled", 0, int.MinValue, int.MaxValue);
                    UseRegistry = oINIFile.GetInteger("admin", "UseRegistry", 0, int.MinValue, int.MaxValue);
                    AutoPortSelect = oINIFile.GetInteger("admin", "AutoPortSelect", 0, int.MinValue, int.MaxValue);
                    NewMSLogon = oINIFile.GetInteger("admin", "NewMSLogon", 0, int.MinValue, int.MaxValue);
                    Secure = oINIFile.GetInteger("admin", "Secure", 0, int.MinValue, int.MaxValue);
                    SendExtraMouse = oINIFile.GetInteger("admin", "SendExtraMouse", 0, int.MinValue, int.MaxValue);
                    RemoveAero = oINIFile.GetInteger("admin", "RemoveAero", 0, int.MinValue, int.MaxValue);
                    secondary = oINIFile.GetInteger("admin", "secondary", 0, int.MinValue, int.MaxValue);
                    Avilog = oINIFile.GetInteger("admin", "Avilog", 0, int.MinValue, int.MaxValue);
                    // Uses GetValue with an empty-string fallback instead of GetInteger, so no
                    // parsing or range check applies to this key.
                    path = oINIFile.GetValue("admin", "path", "");
                    accept_reject_mesg = oINIFile.GetValue("admin", "accept_reject_mesg", "");
                    DebugLevel = oINIFile.GetInteger("admin", "DebugLevel", 0, int.MinValue, int.MaxValue);
                    DisableTrayIcon = oINIFile.GetInteger("admin", "DisableTrayIcon", 0, int.MinValue, int.MaxValue);
                    rdpmode = oINIFile.GetInteger("admin", "rdpmode", 0, int.MinValue, int.MaxValue);
                    UseDSMPlugin = oINIFile.GetInteger("admin", "UseDSMPlugin", 0, int.MinValue, int.MaxValue);
                    AuthRequired = oINIFile.GetInteger("admin", "AuthRequired", 0, int.MinValue, int.MaxValue);
                    ConnectPriority = oINIFile.GetInteger("admin", "ConnectPriority", 0, int.MinValue, int.MaxValue);
                    AllowShutdown = oINIFile.GetInteger("admin", "AllowShutdown", 0, int.MinValue, int.MaxValue);
                    AllowProperties = oINIFile.GetInteger("admin", "AllowProperties", 0, int.MinValue, int.MaxValue);
                    InputsEnabled = oINIFile.GetInteger("admin", "InputsEnabled", 0, int.MinValue, int.MaxValue);
                    AllowInjection = oINIFile.GetInteger("admin", "AllowInjection", 0, int.MinValue, int.MaxValue);
                    clearconsole = oINIFile.GetInteger("admin", "clearconsole", 0, int.MinValue, int.MaxValue);
                    HTTPConnect = oINIFile.GetInteger("admin", "HTTPConnect", 0, int.MinValue, int.MaxValue);
                    AllowEditClients = oINIFile.GetInteger("admin", "AllowEditClients", 0, int.MinValue, int.MaxValue);
                    FTUserImpersonation = oINIFile.GetInteger("admin", "FTUserImpersonation", 0, int.MinValue, int.MaxValue);
                    BlankMonitorEnabled = oINIFile.GetInteger("admin", "BlankMonitorEnabled", 0, int.MinValue, int.MaxValue);
                    KeepAliveInterval = oINIFile.GetInteger("admin", "KeepAliveInterval", 0, int.MinValue, int.MaxValue);
                    SocketConnect = oINIFile.GetInteger("admin", "SocketConnect", 0, int.MinValue, int.MaxValue);
                    BlankInputsOnly = oINIFile.GetInteger("admin", "BlankInputsOnly", 0, int.MinValue, int.MaxValue);
                    DefaultScale = oINIFile.GetInteger("admin", "DefaultScale", 0, int.MinValue, int.MaxValue);
                    primary = oINIFile.GetInteger("admin", "primary", 0, int.MinValue, int.MaxValue);
                    PortNumber = oINIFile.GetInteger("admin", "PortNumber", 0, int.MinValue, int.MaxValue);
                    HTTPPortNumber = oINIFile.GetInteger("admin", "HTTPPortNumber", 0, int.MinValue, int.MaxValue);
                    QueryIfNoLogon = oINIFile.GetInteger("admin", "QueryIfNoLogon", 0, int.MinValue, int.MaxValue);
                    IdleInputTimeout = oINIFile.GetInteger("admin", "IdleInputTimeout", 0, int.MinValue, int.MaxValue);
                    QuerySetting = oINIFile.GetInteger("admin", "QuerySetting", 0, int.MinValue, int.MaxValue);
                    QueryDisableTime = oINIFile.GetInteger("admin", "QueryDisableTime", 0, int.MinValue, int.MaxValue);
                    QueryAccept = oINIFile.GetInteger("admin", "QueryAccept", 0, int.MinValue, int.MaxValue);
                    LockSetting = oINIFile.GetInteger("admin", "LockSetting", 0, int.MinValue, int.MaxValue);
                    kickrdp = oINIFile.GetInteger("admin", "kickrdp", 0, int.MinValue, int.MaxValue);
                    EnableJapInput = oINIFile.GetInteger("admin", "EnableJapInput", 0, int.MinValue, int.MaxValue);
                    EnableUnicodeInput = oINIFile.GetInteger("admin", "EnableUnicodeInput", 0, int.MinValue, int.MaxValue);
                    EnableWin8Helper = oINIFile.GetInteger("admin", "EnableWin8Helper", 0, int.MinValue, int.MaxValue);
                    FileTransferTimeout = oINIFile.GetInteger("admin", "FileTransferTimeout", 0, int.MinValue, int.MaxValue);
                    service_commandline = oINIFile.GetValue("admin", "service_commandline", "");

                    port = oINIFile.GetInteger("ultravnc", "port", 0, int.MinValue, int.MaxValue);
                    passwd = oINIFile.GetValue("ultravnc", "passwd", "");
                    passwd2 = oINIFile.GetValue("ultravnc", "passwd2", "");

                    locdom1 = oINIFile.GetInteger("admin_auth", "locdom1", 0, int.MinValue, int.MaxValue);
                    locdom2 = oINIFile.GetInteger("admin_auth", "locdom2", 0, int.MinValue, int.MaxValue);
                    locdom3 = oINIFile.GetInteger("admin_auth", "locdom3", 0, int.MinValue, int.MaxValue);

                    PollFullScreen = oINIFile.GetInteger("poll", "PollFullScreen", 0, int.MinValue, int.MaxValue);
                    MaxCpu = oINIFile.GetInteger("poll", "MaxCpu", 0, int.MinValue, int.MaxValue);
                    TurboMode = oINIFile.GetInteger("poll", "TurboMode", 0, int.MinValue, int.MaxValue);
                    PollUnderCursor = oINIFile.GetInteger("poll", "PollUnderCursor", 0, int.MinValue, int.MaxValue);
                    PollForeground = oINIFile.GetInteger("poll", "PollForeground", 0, int.MinValue, int.MaxValue);
                    OnlyPollConsole = oINIFile.GetInteger("poll", "OnlyPollConsole", 0, int.MinValue, int.MaxValue);
                    OnlyPollOnEvent = oINIFile.GetInteger("poll", "OnlyPollOnEvent", 0, int.MinValue, int.MaxValue);
                    EnableDriver = oINIFile.GetInteger("poll", "EnableDriver", 0, int.MinValue, int.MaxValue);
                    EnableHook = oINIFile.GetInteger("poll", "EnableHook", 0, int.MinValue, int.MaxValue);
                    EnableVirtual = oINIFile.GetInteger("poll", "EnableVirtual", 0, int.MinValue, int.MaxValue);
                    SingleWindow = oINIFile.GetInteger("poll", "SingleWindow", 0, int.MinValue, int.MaxValue);
                }
                else
                {
                    // Opens the file at Constants.CONFIGFILE_PATH but reads no keys. The
                    // properties keep their earlier values until Refresh runs again and takes the
                    // reading branch above.
                    oINIFile = new IniFile(Constants.CONFIGFILE_PATH, ";");

                }
            }
            catch (Exception e)
            {
                // An exception stops the reads at the failing key. Properties assigned before it
                // already hold new values and the rest keep their old ones. If the failure happens
                // while reopening the file, oINIFile keeps the previous object. The caller gets no
                // signal beyond the log entry.
                Program.applog.Error("Error occured while executing Refresh : " + e.Message);
            }

        }
        /// <summary>
        /// Because this method is public, it can rebind the instance to another path at any time.
        /// If the new path does not exist, oINIFile keeps whatever it held before, so an earlier
        /// file stays in use.
        /// </summary>
        public void InitFromINI(string inifilepath)
        {
            if (File.Exists(inifilepath))
            {
                Program.applog.Info("Reading config file.");
                try
                {
                    // Once this line succeeds, oINIFile is non-null, so Refresh takes its reading
                    // branch. That means the same path is opened a second time before the values
                    // are copied.
                    oINIFile = new IniFile(inifilepath, ";");
                    Refresh();
                }

                catch (Exception e)
                {
                    Program.applog.Error("Error occured while executing InitFromINI : " + e.Message);
                }
            }
            else
            {
                // Nothing is opened on this branch. At construction time that leaves oINIFile
                // null, and the first Refresh will then fall back to CONFIGFILE_PATH.
                Program.applog.Error("Config file not exist.");
                
            }


        }
        /// <summary>
        /// Returns whatever SetValue returns, or -1 when it throws. That includes the
        /// NullReferenceException raised when no file has been opened. The matching property is not
        /// updated until the next Refresh.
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
        /// <summary>
        /// Follows the same contract as WritetoINI: it returns the result of the IniFile's
        /// DeleteKey, or -1 on any exception, including a null oINIFile. The property keeps its
        /// value until Refresh reloads the file, after which it falls back to 0 or an empty string.
        /// </summary>
        public int DeleteKey(string section, string key)
        {
            try
            {
                return oINIFile.DeleteKey(section, key);
            }
            catch (Exception e)
            {
                Program.applog.Error("Error occured while executing Deletekey : " + e.Message);
                return -1;
            }

        }
    }
}
