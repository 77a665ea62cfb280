using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax for a failed HTTP response
    /// sent to the driver from Leviton's server
    /// </summary>
    public class LevitonJSONError
    {
        /// <summary>
        /// Information about the error
        /// </summary>
        [JsonProperty("error")]
        public LevitonJSONErrorBody error;
    }

    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax for a failed request
    /// sent to the driver from Leviton's server
    /// </summary>
    public class LevitonJSONErrorBody
    {
        /// <summary>
        /// The HTTP status code (not always present)
        /// </summary>
        [JsonProperty("statusCode")]
        public int statusCode;

        /// <summary>
        /// The Leviton error code (not always present)
        /// </summary>
        [JsonProperty("code")]
        public string code;

        /// <summary>
        /// The error message explaining the failure (not always present)
        /// </summary>
        [JsonProperty("message")]
        public string message;
    }
}
