namespace Demo.Model
{
    /// <summary>
    /// Class for storring RDP parameters
    /// </summary>
    public class RDPParam
    {
        //RDP TCP Port
        public int port { get; set; }

        //RDP Host
        public string host { get; set; }

        //If found true, application will prompt for user accept in rdp session
        public bool queryAccept { get; set; }

        //RDP Repeater Id
        public string repeaterId { get; set; }

        //RDP Session recording - default false
        public bool alwaysRecording { get; set; }

        //RDP session confirmation
        public bool sessionIndication { get; set; }

        //RDP STUN enable or disable
        public bool enableStun { get; set; }


        //Mesh server IP address
        public string meshServerIp { get; set; }

        //Mesh server FQDN 
        public string meshServerFqdn { get; set; }

        //Mesh RDP connection type
        public string meshRdpConnectionType { get; set; }
		
		//Certificate reload time
        public string reloadCertificateTime { get; set; }
    }
    /// <summary>
    /// Class for storing STUN servers
    /// </summary>
    public class STUNDetail
    {
        /// <summary>
        /// A single string, not a list.
        /// </summary>
        public string urls { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Stored as plain text together with username, so keep this object out of logs.
        /// </summary>
        public string credential { get; set; }
    }
}
