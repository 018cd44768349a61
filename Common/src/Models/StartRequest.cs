/*
 * Serialized as {"credentialIds": [...]}, the body that IAuthenticationService.Start sends.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Models
{
    public class StartRequest
    {
        [JsonProperty("credentialIds")]
        public List<string> CredentialIds { get; set; }
    }
}
