/*
 * Models a session record deserialized from JSON, with string user ids and start and end values
 * mapped from the "start" and "end" keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Demo.Model
{
    public class sessionDetail
    {
        public string host { get; set; }
        public string code { get; set; }
        public string requesterName { get; set; }
        public string sessionId { get; set; }
        public string assetId { get; set; }
        /// <summary>
        /// Recomputed from userId on every read, so ["12","7"] yields [12,7]; int.Parse throws on
        /// any non-numeric entry.
        /// </summary>
        public List<int> rdpUserId { get => userId.Select(s => int.Parse(s)).ToList(); }
        public List<string> userId { get; set; }
        public List<string> additionalUsers { get; set; }

        [JsonProperty("start")] // represents start property in response 
        public long startTime { get; set; }

        [JsonProperty("end")]
        public long endTime { get; set; }
    }
}
