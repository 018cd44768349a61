/*
 * Client of the authentication service over REST (base URL from the local settings):
 *   POST start {credentialIds}                       -> 200 {challenge}
 *                                                    |  404 {unregisteredCredentialIds}
 *   POST register {certificate, signature}          -> 200 {credentialId}
 *   POST finish {credentialId, challenge, signature} -> 200
 * Credential ids are Base64url texts, certificates and signatures Base64 (DER, RSA PKCS#1 v1.5 with
 * SHA-256). 401 and 403 raise AuthorizationException, any other failure RestServiceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Common.Models;
using Common.Models.Exceptions;
using Common.Models.Fido2;
using Common.Services;
using Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace AuthenticationClient.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private readonly RestClient client = new RestClient();

        /// <summary>
        /// Without a URL the client keeps no base URL, so every call then fails in Post with
        /// RestServiceException before any request goes out. A non-absolute text makes new Uri
        /// throw UriFormatException here.
        /// </summary>
        public AuthenticationService(string baseUrl)
        {
            if (!string.IsNullOrEmpty(baseUrl))
            {
                client.BaseUrl = new Uri(baseUrl);
            }
        }

        /// <summary>
        /// Lets callers name the service's base URL when they log a failure, as RegistrationUtils
        /// does.
        /// </summary>
        public IRestClient GetClient()
        {
            return client;
        }

        public PublicKeyCredentialRequestOptions Start(StartRequest request)
        {
            IRestResponse response = Post(client, "start", JsonConvert.SerializeObject(request));
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<PublicKeyCredentialRequestOptions>(response.Content);
            }
            // The pattern match fails on null, so a 404 without the unregisteredCredentialIds
            // field, or with a body that is not valid JSON, falls through to CreateException.
            if (response.StatusCode == HttpStatusCode.NotFound && GetUnregisteredCredentialIds(response.Content) is List<string> unregisteredCredentialIds)
            {
                // The ids are decoded from Base64url to bytes. GetPendingRegistrations encodes
                // them again to match them against the card's certificates.
                throw new NotRegisteredException("Credentials are not registered to the authentication service", client,
                    unregisteredCredentialIds.Select(Base64Utils.Base64UrlDecode).ToList());
            }
            throw CreateException(client, response);
        }

        public string Register(byte[] certificate, byte[] signature)
        {
            // The anonymous object's properties become the JSON names "certificate" and
            // "signature", and Newtonsoft.Json writes byte arrays as Base64.
            IRestResponse response = Post(client, "register", JsonConvert.SerializeObject(new { certificate, signature }));
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The id comes back as Base64url text; RegisterCertificate decodes it to bytes.
                return JObject.Parse(response.Content).Value<string>("credentialId");
            }
            throw CreateException(client, response);
        }

        public void Finish(string credentialId, string challenge, byte[] signature)
        {
            IRestResponse response = Post(client, "finish", JsonConvert.SerializeObject(new { credentialId, challenge, signature }));
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw CreateException(client, response);
            }
        }

        /// <summary>
        /// Posts a JSON body to the resource below the client's base URL.
        /// </summary>
        internal static IRestResponse Post(RestClient client, string resource, string json, string bearerToken = null)
        {
            // This is checked before the request is built, so an unconfigured service reports a
            // clear message rather than a RestSharp failure.
            if (client.BaseUrl == null)
            {
                throw new RestServiceException("No URL is configured for the service", client);
            }
            var request = new RestRequest(resource, Method.POST);
            if (bearerToken != null)
            {
                // Only CardMgmtService passes a token, namely the unblock token.
                request.AddHeader("Authorization", $"Bearer {bearerToken}");
            }
            request.AddParameter("application/json", json, ParameterType.RequestBody);
            return client.Execute(request);
        }

        internal static RestServiceException CreateException(IRestClient client, IRestResponse response)
        {
            // ErrorMessage is preferred because RestSharp fills it when the request itself failed;
            // otherwise the response body is shown after the numeric status.
            string message = $"{client.BaseUrl} answered {(int)response.StatusCode} {response.ErrorMessage ?? response.Content}";
            // AuthorizationException is returned as a RestServiceException, so callers can catch
            // either the specific type or the general one.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return new AuthorizationException(message, client);
            }
            return new RestServiceException(message, client);
        }

        private static List<string> GetUnregisteredCredentialIds(string content)
        {
            try
            {
                // A missing field gives null through the ?. operator, and malformed JSON throws a
                // JsonException that is caught below.
                return JObject.Parse(content)["unregisteredCredentialIds"]?.ToObject<List<string>>();
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
