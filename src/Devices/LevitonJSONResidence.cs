using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax that is returned from
    /// Leviton's server to identify a residence the driver has been permitted to access.
    /// </summary>
    public class LevitonJSONResidence
    {
        /// <summary>
        /// The value that is returned in the <c>residenceId</c> field in the <c>Maps</c> object
        /// </summary>
        [JsonProperty("id")]
        public long id;

        /// <summary>
        /// The human-readable name of the home, e.g. <c>Main House</c>
        /// </summary>
        [JsonProperty("name")]
        public string name;
    }
}
