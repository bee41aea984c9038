/*
 * Carries the outcome of a connection check, serialized under short JSON names; ports are nullable
 * so that unset ones, like null strings, are left out when ProcessInfoService ignores null values.
 */
using Newtonsoft.Json;

namespace Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker
{
    internal class ServerAuthResponse
    {
        /// <summary>
        /// Defaults to false and is set to true only when the caller's owner matches.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public bool ServerFound { get; set; }
        [JsonProperty(PropertyName = "portRequested")]
        public int? ServerPortCalled { get; set; }
        [JsonProperty(PropertyName = "portRequesterOwner")]
        public string ServerPortCalledOwner { get; set; }
        [JsonProperty(PropertyName = "portToUse")]
        public int? ServerPortToContact { get; set; }
        [JsonProperty(PropertyName = "portToUseOwner")]
        public string ServerPortToContactOwner { get; set; }
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
