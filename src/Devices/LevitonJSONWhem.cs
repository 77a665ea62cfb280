using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax received from Leviton
    /// for a whem (Wireless Home Energy Monitor).
    /// </summary>
    public class LevitonJSONWhem
    {
        /// <summary>
        /// The identifier assigned by Leviton's servers to this whem
        /// </summary>
        [JsonProperty("id")]
        public string id;
        
        /// <summary>
        /// The name assigned to the whem
        /// </summary>
        [JsonProperty("name")]
        public string name;

        /// <summary>
        /// The model identifier of the whem
        /// </summary>
        [JsonProperty("model")]
        public string model;

        /// <summary>
        /// The whem's serial number
        /// </summary>
        [JsonProperty("serial")]
        public string serial;

	    /// <summary>
        /// The whem's internal software version
        /// </summary>
        [JsonProperty("version")]
        public string version;

        /// <summary>
        /// Whether the device is connected to Leviton Cloud services or not
        /// </summary>
        [JsonProperty("connected")]
        public bool? connected;

        /// <summary>
        /// RMS volts of the hub's first leg (A)
        /// </summary>
        [JsonProperty("rmsVoltageA")]
        public double? rmsVoltageA;

        /// <summary>
        /// RMS volts of the hub's second leg (B)
        /// </summary>
        [JsonProperty("rmsVoltageB")]
        public double? rmsVoltageB;

        /// <summary>
        /// The cycles per second (frequency) of the alternating current on the hub; for 60Hz
        /// circuts, this is usually about <c>59.95</c> or <c>60.00</c>.
        /// </summary>
        [JsonProperty("frequencyA")]
        public double? frequencyA;
    }
}
