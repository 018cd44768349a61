/*
 * The card management service's REST call for self-service unblock: POST unblock with the unblock
 * token as bearer token and the FetchPukInfo as body gives 200 and the PukInfo (base URL from the
 * local settings). 401 and 403 raise AuthorizationException, any other failure RestServiceException.
 */
using System;
using System.Net;
using CardMgmt.Models;
using Newtonsoft.Json;
using RestSharp;

namespace AuthenticationClient.Services
{
    public class CardMgmtService
    {
        private readonly RestClient client = new RestClient();

        public CardMgmtService(string baseUrl)
        {
            if (!string.IsNullOrEmpty(baseUrl))
            {
                client.BaseUrl = new Uri(baseUrl);
            }
        }

        public PukInfo Unblock(FetchPukInfo fetchPukInfo, string unblockToken)
        {
            IRestResponse response = AuthenticationService.Post(client, "unblock", fetchPukInfo.ToJson(), unblockToken);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<PukInfo>(response.Content);
            }
            throw AuthenticationService.CreateException(client, response);
        }
    }
}
