using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax that is returned upon
    /// successful authorization with Leviton's server
    /// </summary>
    public class LevitonJSONToken
    {
        /// <summary>
        /// The token, pass it in all future HTTP requests as the <c>Authorization</c> header
        /// </summary>
        [JsonProperty("id")]
        public string id;
        
        /// <summary>
        /// Time to live of the token
        /// </summary>
        [JsonProperty("ttl")]
        public long ttl;

        /// <summary>
        /// The user identifier of the account that was successfully authenticated
        /// </summary>
        [JsonProperty("userId")]
        public string userId;
    }
}
