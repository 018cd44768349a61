/*
 * The cards that the program has read, the active one among them, and the program's part of card
 * management that needs no screen: the answers to GetActiveTokenRequest, GetTokenRequest,
 * GetClientConfigurationRequest, PerformRefreshTokensRequest and PerformReAuthenticationRequest,
 * CardMgmtManager's initialization, and the work of the cardmgmt launch URL (PIN1 login, the
 * challenge signed with the PIN1 certificate's key, Connect). A PIN login is asked for with
 * PerformTokenLoginRequest, which the program answers with its login screen. Touches no WPF type, so
 * the CardMgmt example does this as the program does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Models;
using AuthenticationClient.Properties;
using AuthenticationClient.Utils;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Utils;
using Common.Models;
using Common.Models.Messages.Internal;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using Tokens;
using Tokens.Models;
using Tokens.Models.Messages.Internal;
using TokenInfo = Tokens.Models.TokenInfo;

namespace AuthenticationClient.Services
{
    public class TokenService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly object tokensLock = new object();
        private List<TokenInfo> tokens = new List<TokenInfo>();

        /// <summary>
        /// The PIN rules in force.
        /// </summary>
        public ClientConfiguration ClientConfiguration { get; } = new ClientConfiguration();

        /// <summary>
        /// The serial number of the card chosen as active; the first card read is active when it is gone.
        /// </summary>
        public string ActiveTokenId { get; set; }

        /// <summary>
        /// The cards of the last reading.
        /// </summary>
        public List<TokenInfo> Tokens
        {
            get { lock (tokensLock) { return tokens; } }
        }

        /// <summary>
        /// The active card, null without a card.
        /// </summary>
        /// <param name="refresh">True to read the cards from the token layer first.</param>
        public TokenInfo GetActiveToken(bool refresh)
        {
            lock (tokensLock)
            {
                if (refresh)
                {
                    tokens = ReadTokens();
                }
                TokenInfo activeToken = tokens.Find(token => token.TokenSerialNumber == ActiveTokenId) ?? tokens.FirstOrDefault();
                ActiveTokenId = activeToken?.TokenSerialNumber;
                return activeToken;
            }
        }

        /// <summary>
        /// The card with the serial number, read anew; null when it is not there.
        /// </summary>
        public TokenInfo GetToken(string tokenId)
        {
            lock (tokensLock)
            {
                tokens = ReadTokens();
                return tokens.Find(token => token.TokenSerialNumber == tokenId);
            }
        }

        /// <summary>
        /// The serial number of the card once neither of its PINs is blocked, otherwise null (the answer to an
        /// unblock or activation).
        /// </summary>
        public string GetUnblockedTokenId(string tokenId)
        {
            TokenInfo tokenInfo = GetToken(tokenId);
            return tokenInfo != null && !tokenInfo.Token.IsPinBlocked(PinType.PIN1) && !tokenInfo.Token.IsPinBlocked(PinType.PIN2) ? tokenId : null;
        }

        /// <summary>
        /// What CardMgmtManager proves itself with: the active card's PIN1 certificate, serial number and reader.
        /// </summary>
        public AuthenticationInfo GetAuthenticationInfo()
        {
            TokenInfo activeToken = GetActiveToken(false);
            if (activeToken == null)
            {
                return null;
            }
            return new AuthenticationInfo()
            {
                Certificate = activeToken.Token.GetCertificates(PinType.PIN1).FirstOrDefault(),
                TokenId = activeToken.TokenSerialNumber,
                ReaderId = activeToken.Token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription
            };
        }

        public void InitializeCardMgmt(ILocalConfiguration settings, Action<CardMgmtServiceException> errorHandler)
        {
            CardMgmtManager.Instance.Initialize(settings, GetAuthenticationInfo, errorHandler);
        }

        /// <summary>
        /// Answers the libraries' requests that need no screen, for as long as the recipient lives.
        /// </summary>
        /// <param name="tokensRefreshed">Called after PerformRefreshTokensRequest has read the cards anew.</param>
        public void RegisterRequests(object recipient, Action tokensRefreshed)
        {
            var messenger = WeakReferenceMessenger.Default;
            messenger.Register<GetActiveTokenRequest>(recipient, (r, m) => m.Reply(GetActiveToken(false)));
            messenger.Register<GetTokenRequest>(recipient, (r, m) => m.Reply(GetToken(m.TokenId)));
            messenger.Register<GetClientConfigurationRequest>(recipient, (r, m) => m.Reply(ClientConfiguration));
            messenger.Register<PerformRefreshTokensRequest>(recipient, (r, m) => m.Reply(RefreshTokens(tokensRefreshed)));
            messenger.Register<PerformReAuthenticationRequest>(recipient, (r, m) => ReAuthenticate(m));
        }

        /// <summary>
        /// The cardmgmt launch URL: after the PIN1 login of the active card, signs the URL's challenge with
        /// the PIN1 certificate's key and connects to the card management service at the URL's url.
        /// </summary>
        /// <param name="failed">Called with the reason when the login or the signature fails.</param>
        public void ConnectCardMgmt(SithsUrl url, Action<string> failed)
        {
            string serviceUrl = url.GetParameter("url");
            string challenge = url.GetParameter("challenge");
            SignChallenge(challenge, Resources.CardMgmt_LoginMessage, (certificate, signature) =>
            {
                Log.Debug("Connecting to card management service {0}", serviceUrl);
                CardMgmtManager.Instance.Connect(serviceUrl, challenge, signature, certificate);
            }, failed, () => Log.Info("Connection to card management service cancelled"));
        }

        /// <summary>
        /// ReAuthenticateReq: after the PIN1 login of the active card, answers with the challenge signed with
        /// the PIN1 certificate's key, or with an error response.
        /// </summary>
        public void ReAuthenticate(PerformReAuthenticationRequest request)
        {
            string challenge = request.Request.GetBody<ReAuthenticateReq>().Challenge;
            Action<string> failed = error =>
            {
                Log.Error("Re-authentication failed: {0}", error);
                WeakReferenceMessenger.Default.Send(MessageUtils.CreateErrorResp(MessageNameType.ReAuthenticateResp, ErrorNameType.TokenError, string.Format("Could not re-authenticate: {0}", error), request.Request.Header.Id));
            };
            SignChallenge(challenge, Resources.CardMgmt_LoginMessage, (certificate, signature) => WeakReferenceMessenger.Default.Send(new PerformReAuthenticationResponse()
            {
                Request = request.Request,
                SignedChallenge = new SignedChallengeInfo() { Algorithm = SignatureAlgorithmType.RsaSha256, Challenge = challenge, Signature = signature, Certificate = certificate.RawData }
            }), failed, () => failed("Token login cancelled by user"));
        }

        /// <summary>
        /// Asks for the PIN1 login of the active card, then signs the challenge with its PIN1 certificate's key.
        /// </summary>
        private void SignChallenge(string challenge, string loginMessage, Action<X509Certificate2, byte[]> signed, Action<string> failed, Action canceled)
        {
            TokenInfo activeToken = GetActiveToken(true);
            X509Certificate2 certificate = activeToken?.Token.GetCertificates(PinType.PIN1).FirstOrDefault();
            if (certificate == null)
            {
                failed(Resources.General_NoToken);
                return;
            }
            WeakReferenceMessenger.Default.Send(new PerformTokenLoginRequest()
            {
                Token = activeToken.Token,
                PinType = PinType.PIN1,
                Message = loginMessage,
                SuccessCallback = () =>
                {
                    byte[] signature;
                    try
                    {
                        signature = AuthenticationUtils.SignChallenge(activeToken.Token, PinType.PIN1, certificate, challenge);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not sign the challenge: {0}", e.Message);
                        failed(e.Message);
                        return;
                    }
                    signed(certificate, signature);
                },
                ErrorCallback = failed,
                CancelCallback = canceled
            });
        }

        /// <summary>
        /// Reads the slots anew and the cards after them.
        /// </summary>
        private bool RefreshTokens(Action tokensRefreshed)
        {
            try
            {
                TokenManager.Instance.RefreshTokens();
                GetActiveToken(true);
                tokensRefreshed?.Invoke();
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not refresh the cards: {0}", e.Message);
                return false;
            }
        }

        private static List<TokenInfo> ReadTokens()
        {
            try
            {
                if (!TokenManager.Instance.IsInitialized())
                {
                    return new List<TokenInfo>();
                }
                return TokenManager.Instance.GetAvailableTokens().Select(token => new TokenInfo(token)).ToList();
            }
            catch (Exception e)
            {
                Log.Error("Could not read the cards: {0}", e.Message);
                return new List<TokenInfo>();
            }
        }
    }
}
