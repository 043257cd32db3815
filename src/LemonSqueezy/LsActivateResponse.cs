using Newtonsoft.Json;
using System;

namespace LanvoRo.LemonSqueezy
{
    /// <summary>
    /// The licence API's answer, saved as it came at Paths.AccessLicenseLsFilePath.
    /// </summary>
    public class LsActivateResponse
    {
        /// <summary>
        /// Keys missing from the answer leave their defaults: false for the flags, null for the
        /// rest.
        /// </summary>
        [JsonProperty("activated")]
        public bool Activated { get; set; }

        [JsonProperty("valid")]
        public bool Valid { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("license_key")]
        public LsLicenseKey LicenseKey { get; set; }

        [JsonProperty("instance")]
        public LsInstance Instance { get; set; }
    }

    public class LsLicenseKey
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// Nullable so that a key with no expiry, sent as null, still parses.
        /// </summary>
        [JsonProperty("expires_at")]
        public DateTime? ExpiresAt { get; set; }
    }

    public class LsInstance
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
