using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// This class defines the <a href="https://json.org">JSON</a> syntax that is returned from
    /// Leviton's server within the <c>Maps</c> object, which defines the effective permissions
    /// belonging to a single household.
    /// </summary>
    public class LevitonJSONPermission
    {
        /// <summary>
        /// The identifier of this permission
        /// </summary>
        [JsonProperty("id")]
        public long id;

        /// <summary>
        /// If this permission grants ownership or access privileges to a residence (household)
        /// that identifies what that residence's identifier is, or is <c>null</c> otherwise
        /// </summary>
        [JsonProperty("residenceId")]
        public long? residenceId;

        /// <summary>
        /// If this permission grants access to a shared user account, identifies what that
        /// account's identifier is, or is <c>null</c> otherwise
        /// </summary>
        [JsonProperty("residentialAccountId")]
        public long? residentialAccountId;
    }
}
