/*
 * Defines the JSON shape of a VNC configuration response. UltraVNC.DecodeResponse reads its agent
 * id and refresh cycle and converts its params and removeParams objects into vncparams lists.
 */
namespace Demo.Model
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    /// <summary>
    /// Each list holds "key=value" strings, grouped by the section of the VNC config they apply to.
    /// </summary>
    public class vncparams
    {
        [JsonProperty("admin")]
        public List<string> AdminParams { get; set; }

        [JsonProperty("ultravnc")]
        public List<string> VNCParams { get; set; }

        [JsonProperty("common")]
        public List<string> CommonParams { get; set; }
    }

    /// <summary>
    /// Represents the VNC Response
    /// </summary>
    public class VNCResponse
    {
        //Agent Id 
        [JsonProperty("agentId")]
        public int AgentID { get; set; }

        //Refresh Cycle
        [JsonProperty("refreshCycle")]
        public int RefreshCycle { get; set; }

        [JsonProperty("userConformationRequired")]
        public string UserConfirm { get; set; }

        [JsonProperty("params")]
        public System.Object param_value { get; set; }

        [JsonProperty("removeParams")]
        public System.Object RemoveParams { get; set; }
    }
}
