using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax for a panel that contains
    /// breakers
    /// </summary>
    public class LevitonJSONPanel
    {
        /// <summary>
        /// The unique identifier of a panel (e.g. a smart breaker box)
        /// </summary>
        [JsonProperty("id")]
        public string id;
        
        /// <summary>
        /// The human-readable name of the panel
        /// </summary>
        [JsonProperty("name")]
        public string name;

        /// <summary>
        /// The string reported by the panel as its model number when it registered with Leviton's
        /// Cloud servers
        /// </summary>
        [JsonProperty("model")]
        public string model;

        /// <summary>
        /// Whether the device is connected to Leviton Cloud services or not
        /// </summary>
        [JsonProperty("status")]
        public string status;

        /// <summary>
        /// RMS volts of the panel's first leg (L1)
        /// </summary>
        [JsonProperty("rmsVoltage")]
        public double? rmsVoltage;

        /// <summary>
        /// RMS volts of the panel's second leg (L2)
        /// </summary>
        [JsonProperty("rmsVoltage2")]
        public double? rmsVoltage2;

        /// <summary>
        /// Software package version of the panel
        /// </summary>
        [JsonProperty("packageVer")]
        public string packageVer;

        /// <summary>
        /// List of residential breakers associated with this residential panel
        /// </summary>
        [JsonProperty("residentialBreakers")]
        public List<LevitonJSONBreaker> residentialBreakers;
    }
}
