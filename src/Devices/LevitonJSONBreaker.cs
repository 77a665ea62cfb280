using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax received from Leviton
    /// for a single breaker.
    /// </summary>
    public class LevitonJSONBreaker
    {
        /// <summary>
        /// The same ID number that is reported in the "id" property of the residentialBreaker or
        /// residentialLoadCenter with which this residentialBreaker is associated
        /// </summary>
        [JsonProperty("id")]
        public string id;

        /// <summary>
        /// The name by which the breaker is known to Leviton's Cloud server; usually a string that
        /// identifies the appliance or circuit that the breaker powers
        /// </summary>
        [JsonProperty("name")]
        public string name;

        /// <summary>
        /// The model identifier of the breaker itself 
        /// </summary>
        [JsonProperty("model")]
        public string model;

        /// <summary>
        /// For breakers that are installed in a panel, its slot number <b>starting from 1</b>
        /// </summary>
        [JsonProperty("position")]
        public int position;

        /// <summary>
        /// How many poles the breaker has; can either be <c>1</c> if it occupies a single slot
        /// (e.g. 120V circuits and below), or <c>2</c> if it occupies two consecutive slots
        /// (generally 240V circuits and above)
        /// </summary>
        [JsonProperty("poles")]
        public int poles;

        /// <summary>
        /// The maximum amperage the breaker can handle
        /// </summary>
        [JsonProperty("currentRating")]
        public double? currentRating;

        /// <summary>
        /// The breaker's serial number
        /// </summary>
        [JsonProperty("serialNumber")]
        public string serialNumber;

        /// <summary>
        /// Whether the breaker's switch is open, closed, tripped, or some other state
        /// </summary>
        [JsonProperty("currentState")]
        public string currentState;

        /// <summary>
        /// The last state that the remote switch successfully reported to the cloud; if the
        /// cloud is unable to communicate with the breaker, its state is considered unknown
        /// </summary>
        [JsonProperty("remoteState")]
        public string remoteState;

        /// <summary>
        /// A Boolean flag indicating whether the breaker can be remotely controlled or not
        /// </summary>
        [JsonProperty("canRemoteOn")]
        public bool? canRemoteOn;

        /// <summary>
        /// Whether the breaker is connected to Leviton Cloud services or not
        /// </summary>
        [JsonProperty("connected")]
        public bool? connected;

        #region POWER METER READINGS

        /// <summary>
        /// How many watts of active (real) (i.e. not apparent) power being consumed that are
        /// attributable to the breaker
        /// </summary>
        [JsonProperty("power")]
        public double? power;

        /// <summary>
        /// How many watts of active (real) (i.e. not apparent) power being drawn on the breaker's
        /// second leg
        /// </summary>
        [JsonProperty("power2")]
        public double? power2;

        /// <summary>
        /// The amperage of energy flowing through the breaker, resulting in the power reported in
        /// <see cref="power"/>
        /// </summary>
        [JsonProperty("rmsCurrent")]
        public double? rmsCurrent;

        /// <summary>
        /// Root-mean-square current on the second leg of a circuit
        /// </summary>
        [JsonProperty("rmsCurrent2")]
        public double? rmsCurrent2;

        /// <summary>
        /// Root-mean-square voltage on the breaker
        /// </summary>
        [JsonProperty("rmsVoltage")]
        public double? rmsVoltage;

        /// <summary>
        /// Root-mean-square voltage on the second leg of a circuit
        /// </summary>
        [JsonProperty("rmsVoltage2")]
        public double? rmsVoltage2;

        /// <summary>
        /// The cycles per second (frequency) of the alternating current on the breaker; for 60Hz
        /// circuts, this is usually about <c>59.95</c> or <c>60.00</c>.
        /// </summary>
        [JsonProperty("lineFrequency")]
        public double? lineFrequency;

        /// <summary>
        /// The software version of the power meter that is integrated into this breaker's box
        /// </summary>
        [JsonProperty("firmwareVersionMeter")]
        public string firmwareVersionMeter;

        #endregion
    }
}
