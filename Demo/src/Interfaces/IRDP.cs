namespace Demo.Interfaces
{
    /// <summary>
    /// Remote desktop mode (UltraVNC, WebRTC) that takes the management server's settings
    /// </summary>
    public interface IRDP
    {
        //Decode the settings response, true when the refresh cycle changed
        bool DecodeResponse(string response);
    }
}
