using Common.Models;
using Common.Models.Fido2;
using RestSharp;

namespace Common.Services
{
    /// <summary>
    /// Client of the authentication service: start with the credential ids, register a certificate,
    /// finish with a signed challenge.
    /// </summary>
    public interface IAuthenticationService
    {
        IRestClient GetClient();

        PublicKeyCredentialRequestOptions Start(StartRequest request);

        string Register(byte[] certificate, byte[] signature);

        void Finish(string credentialId, string challenge, byte[] signature);
    }
}
