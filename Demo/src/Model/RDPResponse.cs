/*
 * Defines the JSON shape of an RDP configuration response, mapping the server's camel-case keys
 * onto properties, including a nested RDPParam block and build details.
 */
namespace Demo.Model
{
    using Newtonsoft.Json;

    /// <summary>
    /// Represents the RDP Response
    /// </summary>
    public class RDPResponse
    {
        //Agent Id 
        [JsonProperty("agentId")]
        public int AgentID { get; set; }

        //Refresh Cycle
        [JsonProperty("refreshCycle")]
        public int RefreshCycle { get; set; }

        //RDP Parameters
        [JsonProperty("rdpParams")]
        public RDPParam RDPParameters { get; set; }

        //RDP Type
        [JsonProperty("rdpConfigType")]
        public string RDPType { get; set; }

        //Log upload request
        [JsonProperty("sendLogDownloadRequest")]
        public bool uploadLog { get; set; }

        //ResourceId
        public string resourceId { get; set; }

        /// <summary>
        /// Like resourceId, this has no JsonProperty attribute, so Json.NET binds it by matching
        /// the property name.
        /// </summary>
        public BuildInfo buildInfo { get; set; }

    }

    /// <summary>
    /// Holds three string fields read from the response's buildInfo object.
    /// </summary>
    public class BuildInfo
    {
        public string hashCode { get; set; }
        public string buildId { get; set; }
        public string version { get; set; }

    }

}
