/*
 * Exceptions of REST calls that keep the IRestClient given at construction. The subclasses set an
 * authorization failure apart from unregistered credentials.
 */
using System;
using System.Collections.Generic;
using RestSharp;

namespace Common.Models.Exceptions
{
    public class RestServiceException : Exception
    {
        public RestServiceException(string message, IRestClient relatedClient) : base(message)
        {
            RelatedClient = relatedClient;
        }

        public IRestClient RelatedClient { get; }
    }

    public class AuthorizationException : RestServiceException
    {
        public AuthorizationException(string message, IRestClient relatedClient) : base(message, relatedClient) { }
    }

    public class NotRegisteredException : RestServiceException
    {
        /// <summary>
        /// Keeps the given list of credential ids, each as raw bytes, by reference.
        /// </summary>
        public NotRegisteredException(string message, IRestClient relatedClient, List<byte[]> unregisteredCredentialIds) : base(message, relatedClient)
        {
            UnregisteredCredentialIds = unregisteredCredentialIds;
        }

        public List<byte[]> UnregisteredCredentialIds { get; }
    }
}
