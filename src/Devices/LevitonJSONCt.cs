using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax received from Leviton
    /// for a single current transformer channel of a whem (Wireless Home Energy Monitor).
    /// </summary>
    public class LevitonJSONCt
    {
        /// <summary>
        /// Identifies the channel for querying and subscription
        /// </summary>
        [JsonProperty("id")]
        public long id;

        /// <summary>
        /// The name by which the channel is known to Leviton's Cloud server; usually a string
        /// that identifies the appliance or circuit that it monitors
        /// </summary>
        [JsonProperty("name")]
        public string name;

        /// <summary>
        /// Its channel, between 1 and (the total number of channels in the hub)
        /// </summary>
        [JsonProperty("channel")]
        public int channel;

        /// <summary>
        /// How the channel's usage is classified
        /// </summary>
        [JsonProperty("usageType")]
        public string usageType;

        /// <summary>
        /// The active power measured on the first leg
        /// </summary>
        [JsonProperty("activePower")]
        public double? activePower;
        
        /// <summary>
        /// The active power measured on the second leg
        /// </summary>
        [JsonProperty("activePower2")]
        public double? activePower2;
        
        /// <summary>
        /// The amperage measured on the first leg
        /// </summary>
        [JsonProperty("rmsCurrent")]
        public double? rmsCurrent;

        /// <summary>
        /// The amperage measured on the second leg
        /// </summary>
        [JsonProperty("rmsCurrent2")]
        public double? rmsCurrent2;
        
        /// <summary>
        /// Whether the channel is connected to the cloud
        /// </summary>
        [JsonProperty("connected")]
        public bool? connected;
    }
}
