namespace Demo.AppCode
{
    using System.IO;
    using Demo.Service;

    /// <summary>
    /// The paths are built from Program.APPDIR when this type is first used, so APPDIR must be set
    /// before then.
    /// </summary>
    public static class Constants
    {
        //Agent configuration file
        public static readonly string CONFIGFILE_PATH = Path.Combine(Program.APPDIR, "config.ini");

        //UltraVNC configuration file
        public static readonly string VNC_CONFIG_PATH = Path.Combine(Program.APPDIR, "ultravnc.ini");
    }

    //Operation on an ini file key
    public enum INIOPER
    {
        /// <summary>
        /// Callers pass the value for ADD_OR_UPDATE and null for DELETE.
        /// </summary>
        ADD_OR_UPDATE,
        DELETE
    }
}
