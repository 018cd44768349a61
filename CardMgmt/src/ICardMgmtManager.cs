using System;

using Common.Models;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;

using CommunityToolkit.Mvvm.Messaging;
using System.Security.Cryptography.X509Certificates;

namespace CardMgmt
{
    /// <summary>
    /// Interface for the external APIs
    /// </summary>
    public interface ICardMgmtManager
    {
        #region Initializations

        /// <summary>
        /// Initialize the APIManager. This must be called before the first call to the Instance.
        /// </summary>
        /// <param name="settings">Local application configuration, from which the manager can retrieve server settings and such.</param>
        /// <param name="getAuthenticationInfo">Function that is called to retrieve authentication information i.e. which certificate to use for SSL handshake.</param>
        /// <param name="errorHandler">Callback that will be called if error happens in low level implementation in asynchronous message processing i.e. when there is no specific task to wait.</param>
        ICardMgmtManager Initialize(ILocalConfiguration settings, Func<AuthenticationInfo> getAuthenticationInfo, Action<CardMgmtServiceException> errorHandler = null);

        /// <summary>
        /// Find out if the <c>CardMgmtMgr</c> is already initialized.
        /// </summary>
        /// <returns><c>true</c> if initialization was already done, otherwise <c>false</c>.</returns>
        bool IsInitialized();

        #endregion

        /// <remarks>
        /// <para>
        /// This is used by external process (e.g. UI application) to determine
        /// which application event handler should handle the event.
        /// </para>
        /// </remarks>
        bool SendEvent(MessageNameType eventName, object body = null);

        void Connect(
            string serviceUrl,
            string challenge,
            byte[] challengeSignature,
            X509Certificate2 signatureCertificate);

        void Disconnect(bool delayed = false);

        bool IsConnected();

        /// <summary>
        /// Returns the last verified connection information. This is done in ConnectionVerifiedReq.
        /// </summary>
        ConnectionInfo GetConnectionInfo();
    }
}
