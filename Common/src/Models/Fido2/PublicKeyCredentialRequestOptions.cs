using Newtonsoft.Json;

namespace Common.Models.Fido2
{
    /// <summary>
    /// Answer of the authentication service to a start request: the challenge to sign.
    /// </summary>
    public class PublicKeyCredentialRequestOptions
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }
    }
}
