/*
 * Builds the Message envelopes exchanged with the card management service. Every public factory
 * passes through CreateMessage, which fills a MessageHeader with the given name and type, the
 * Client protocol, a message id and an optional response id, and then attaches the body. Requests
 * and events carry only a fresh id, while responses copy the id of the request they answer into
 * ResponseId. CardMgmtManager.Connect sends the ConnectReq and subscribes to the authentication
 * response topic suffixed with that request's header id, and replies to server requests go to a
 * topic ending in the request's id.
 */
using CardMgmt.Models;
using CardMgmt.Models.Messages.Cms;
using Common.Utils;
using Org.BouncyCastle.Pkcs;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Attribute = CardMgmt.Models.Attribute;
using TokenInfo = CardMgmt.Models.TokenInfo;
using Token.Models;
using Tokens.Models;


namespace CardMgmt.Utils
{
	public static class MessageUtils
	{
		/// <summary>
		/// Every caller in this class leaves messageId null, so each message gets a new random Guid
		/// in its string form. A null body is replaced with an empty object, so Body is never null
		/// and Newtonsoft writes it as {} rather than null.
		/// </summary>
		private static Message CreateMessage(MessageNameType name, MessageType type, object body, string messageId = null, string responseId = null)
		{
			return new Message()
			{
				Header = new MessageHeader()
				{
					Name = name,
					Type = type,
					Protocol = ProtocolType.Client,
					Id = messageId ?? System.Guid.NewGuid().ToString(),
					ResponseId = responseId
				},
				Body = body ?? new object()
			};
		}

		/// <summary>
		/// Events carry no response id, and a null body becomes an empty object, as with the
		/// keep-alive and client-closed events that CardMgmtManager sends.
		/// </summary>
		public static Message CreateEventMessage(MessageNameType name, object body = null)
		{
			return CreateMessage(name, MessageType.Event, body);
		}

		/// <summary>
		/// The certificate travels as its DER bytes from RawData together with the signature over
		/// the challenge, and a null certificate throws here before any message is built.
		/// </summary>
		public static Message CreateConnectReq(string challenge, X509Certificate2 certificate, byte[] signature)
		{
			return CreateMessage(MessageNameType.ConnectReq, MessageType.Request, new ConnectReq()
			{
				Challenge = challenge,
				CertData = certificate.RawData,
				Signature = signature
			});
		}

		/// <summary>
		/// Response factories like this one take the answered request's header id as responseId and
		/// pass no body, so the peer receives an empty object.
		/// </summary>
		public static Message CreateConnectResp(string responseId)
		{
			return CreateMessage(MessageNameType.ConnectResp, MessageType.Response, null, null, responseId);
		}

		public static Message CreateConnectionVerifiedReq(ConnectionModeType mode)
		{
			return CreateMessage(MessageNameType.ConnectionVerifiedReq, MessageType.Request, new ConnectionVerifiedReq() { Mode = mode });
		}

		/// <summary>
		/// CardMgmtManager calls this with the id of the incoming ConnectionVerifiedReq and sends
		/// the result to the response topic ending in that same id.
		/// </summary>
		public static Message CreateConnectionVerifiedResp(string responseId)
		{
			return CreateMessage(MessageNameType.ConnectionVerifiedResp, MessageType.Response, null, null, responseId);
		}

		public static Message CreateGetTokenReq(string readerId)
		{
			return CreateMessage(MessageNameType.GetTokenReq, MessageType.Request, new GetTokenReq() { ReaderId = readerId });
		}

		public static Message CreateGetTokenResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.GetTokenResp, MessageType.Response, tokenInfo, null, responseId);
		}

		public static Message CreateBlockPinReq(string tokenId, List<PinType> pinTypes)
		{
			return CreateMessage(MessageNameType.BlockPinReq, MessageType.Request, new BlockPinReq() { TokenId = tokenId, PinTypes = pinTypes });
		}

		public static Message CreateBlockPinResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.BlockPinResp, MessageType.Response, tokenInfo, null, responseId);
		}

		public static Message CreateLogoutPinReq(string tokenId, List<PinType> pinTypes)
		{
			return CreateMessage(MessageNameType.LogoutPinReq, MessageType.Request, new LogoutPinReq() { TokenId = tokenId, PinTypes = pinTypes });
		}

		public static Message CreateLogoutPinResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.LogoutPinResp, MessageType.Response, tokenInfo, null, responseId);
		}

		/// <summary>
		/// No request body is needed, so the envelope carries an empty object.
		/// </summary>
		public static Message CreateListReadersReq()
		{
			return CreateMessage(MessageNameType.ListReadersReq, MessageType.Request, null);
		}

		public static Message CreateListReadersResp(ListReadersResp readers, string responseId)
		{
			return CreateMessage(MessageNameType.ListReadersResp, MessageType.Response, readers, null, responseId);
		}

		public static Message CreateGetStatusReq()
		{
			return CreateMessage(MessageNameType.GetStatusReq, MessageType.Request, null);
		}

		public static Message CreateGetStatusResp(StatusInfo statusInfo, string responseId)
		{
			return CreateMessage(MessageNameType.GetStatusResp, MessageType.Response, statusInfo, null, responseId);
		}

		public static Message CreateCloseResp(string responseId)
		{
			return CreateMessage(MessageNameType.CloseResp, MessageType.Response, null, null, responseId);
		}

		public static Message CreateGenCsrReq(string tokenId, string subject, KeySpecType keyType, AlgorithmType algorithmType, string algorithmSpec, string keyId = null, List<Attribute> attributes = null)
		{
			// The CSR request payload gets its own Guid Id, separate from the header id, and its
			// type is fixed to PKCS#10, while keyId and attributes may stay null.
			GenCsrReq genCsrReq = new GenCsrReq()
			{
				Id = System.Guid.NewGuid().ToString(),
				TokenId = tokenId,
				Type = CsrType.Pkcs10,
				Subject = subject,
				KeySpecification = new KeySpec()
				{
					Type = keyType,
					Algorithm = algorithmType,
					Specification = algorithmSpec,
					KeyId = keyId
				},
				Attributes = attributes
			};
			return CreateMessage(MessageNameType.GenCsrReq, MessageType.Request, genCsrReq);
		}

		/// <summary>
		/// Delegates with a null keyId, so the key id is derived from the request by
		/// CertUtils.GenerateKeyId.
		/// </summary>
		public static Message CreateGenCsrResp(string id, Pkcs10CertificationRequest pkcs10, string responseId)
		{
			return CreateGenCsrResp(id, pkcs10, null, responseId);
		}

		public static Message CreateGenCsrResp(string id, Pkcs10CertificationRequest pkcs10, string keyId, string responseId)
		{
			// Csr holds the DER encoding of the BouncyCastle PKCS#10 request, and a supplied keyId
			// takes precedence over the derived one.
			GenCsrResp csrResp = new GenCsrResp()
			{
				Id = id,
				Csr = pkcs10.GetDerEncoded(),
				Type = CsrType.Pkcs10,
				KeyId = keyId ?? CertUtils.GenerateKeyId(pkcs10)
			};
			return CreateMessage(MessageNameType.GenCsrResp, MessageType.Response, csrResp, null, responseId);
		}

		public static Message CreateDownloadCertReq(string tokenId, string keyId, byte[] certificate, List<byte[]> replaces = null)
		{
			DownloadCertReq downloadCertReq = new DownloadCertReq()
			{
				TokenId = tokenId,
				KeyId = keyId,
				Certificate = certificate,
				Replaces = replaces
			};
			return CreateMessage(MessageNameType.DownloadCertReq, MessageType.Request, downloadCertReq);
		}

		public static Message CreateDownloadCertResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.DownloadCertResp, MessageType.Response, tokenInfo, null, responseId);
		}

		public static Message CreateDelCertReq(string tokenId, byte[] certificate)
		{
			DelCertReq delCertReq = new DelCertReq()
			{
				TokenId = tokenId,
				Certificate = certificate
			};
			return CreateMessage(MessageNameType.DelCertReq, MessageType.Request, delCertReq);
		}

		public static Message CreateDelCertResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.DelCertResp, MessageType.Response, tokenInfo, null, responseId);
		}

		/// <summary>
		/// The caller chooses the message name, so an error reply keeps the name of the response it
		/// replaces and differs only by MessageType.Error and an ErrorInfo body holding the error
		/// name and detail text.
		/// </summary>
		public static Message CreateErrorResp(MessageNameType responseMessageName, ErrorNameType errorName, string detailedMessage, string responseId)
		{
			ErrorInfo body = new ErrorInfo()
			{
				Name = errorName,
				DetailedMessage = detailedMessage
			};

			return CreateMessage(responseMessageName, MessageType.Error, body, null, responseId);
		}

		public static Message CreateFetchPukInfo(FetchPukInfo fetchPukInfo)
		{
			return CreateMessage(MessageNameType.FetchPukInfo, MessageType.Request, fetchPukInfo);
		}

		/// <summary>
		/// Marked as a response but built without a response id, so its header ResponseId stays
		/// null.
		/// </summary>
		public static Message CreatePukInfo(PukInfo pukInfo)
		{
			return CreateMessage(MessageNameType.PukInfo, MessageType.Response, pukInfo);
		}

		public static Message CreateReAuthenticateReq(string challenge)
		{
			var reAuthenticateReq = new ReAuthenticateReq()
			{
				Challenge = challenge,
			};
			return CreateMessage(MessageNameType.ReAuthenticateReq, MessageType.Request, reAuthenticateReq);
		}

		/// <summary>
		/// The FetchPukInfo object becomes the body itself rather than being wrapped, as in
		/// CreateFetchPukInfo and CreateInitActivateTokenReq.
		/// </summary>
		public static Message CreateInitUnblockPinReq(FetchPukInfo fetchPukInfo)
		{
			return CreateMessage(MessageNameType.InitUnblockPinReq, MessageType.Request, fetchPukInfo);
		}

		public static Message CreateInitActivateTokenReq(FetchPukInfo fetchPukInfo)
		{
			return CreateMessage(MessageNameType.InitActivateTokenReq, MessageType.Request, fetchPukInfo);
		}

		public static Message CreateReAuthenticateResp(SignedChallengeInfo signedChallengeInfo, string responseId)
		{
			return CreateMessage(MessageNameType.ReAuthenticateResp, MessageType.Response, signedChallengeInfo, null, responseId);
		}

		/// <summary>
		/// The byte array is wrapped in an InitUnblockPinResp as CmsFetchPukInfo, and
		/// CreateInitActivateTokenResp follows the same shape.
		/// </summary>
		public static Message CreateInitUnblockPinResp(byte[] cmsFetchPukInfo, string responseId)
		{
			var initUnblockPinResp = new InitUnblockPinResp()
			{
				CmsFetchPukInfo = cmsFetchPukInfo
			};
			return CreateMessage(MessageNameType.InitUnblockPinResp, MessageType.Response, initUnblockPinResp, null, responseId);
		}

		/// <summary>
		/// Carries the PUK data as CmsPukInfo in a fresh request, and CreateProcessActivateTokenReq
		/// mirrors this for token activation.
		/// </summary>
		public static Message CreateProcessUnblockPinReq(
			byte[] cmsPukInfo)
		{
			var processUnblockPinReq = new ProcessUnblockPinReq()
			{
				CmsPukInfo = cmsPukInfo
			};
			return CreateMessage(MessageNameType.ProcessUnblockPinReq, MessageType.Request, processUnblockPinReq);
		}

		public static Message CreateProcessUnblockPinResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.ProcessUnblockPinResp, MessageType.Response, tokenInfo, null, responseId);
		}

		public static Message CreateInitActivateTokenResp(byte[] cmsFetchPukInfo, string responseId)
		{
			var initActivateTokenResp = new InitActivateTokenResp()
			{
				CmsFetchPukInfo = cmsFetchPukInfo
			};
			return CreateMessage(MessageNameType.InitActivateTokenResp, MessageType.Response, initActivateTokenResp, null, responseId);
		}

		public static Message CreateProcessActivateTokenReq(
			byte[] cmsPukInfo)
		{
			var processActivateTokenReq = new ProcessActivateTokenReq()
			{
				CmsPukInfo = cmsPukInfo
			};
			return CreateMessage(MessageNameType.ProcessActivateTokenReq, MessageType.Request, processActivateTokenReq);
		}

		public static Message CreateProcessActivateTokenResp(TokenInfo tokenInfo, string responseId)
		{
			return CreateMessage(MessageNameType.ProcessActivateTokenResp, MessageType.Response, tokenInfo, null, responseId);
		}
	}
}
