namespace Demo.Model
{
    /// <summary>
    /// Represents the Payload
    /// </summary>
    public class Payload
    {
        //Agent Id
        public int agentId { get; set; }

        //Uuid
        public string uuid { get; set; }

        //Host Name
        public string hostName { get; set; }

        //IP Address
        public string ipAddress { get; set; }

        //Agent Version
        public string agentVersion { get; set; }

        //Agent Activation Code
        public string agentActivationCode { get; set; }

        //OS Platform (e.g windows, linux)
        public string osPlatform { get; set; }

        //OS Name (e.g Windows 10, Redhat 7.5)
        public string osName { get; set; }

        //Mac Address
        public string macAddress { get; set; }

        //System Serial Number
        public string serialNumber { get; set; }

        //Subnet Mask
        public string subnetMask { get; set; }

        //BIOS Serial Number
        public string biosSerialNumber { get; set; }

        /// <summary>
        /// Like the other properties here, architecture has no JsonProperty attribute, so Json.NET
        /// uses the property name exactly as written.
        /// </summary>
        public string architecture { get; set; }

        //Resouce Id
        public string resourceId { get; set; }
    }
}
