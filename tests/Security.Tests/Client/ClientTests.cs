using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient;
using AuthenticationClient.Models;
using AuthenticationClient.Properties;
using AuthenticationClient.Services;
using AuthenticationClient.Utils;
using AuthenticationClient.ViewModels;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Internal;
using Common.Models;
using Common.Models.Exceptions;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Net.Pkcs11Interop.Common;
using Newtonsoft.Json.Linq;
using Tokens.Implementations;
using Xunit;
using PinType = Tokens.Models.PinType;

namespace Security.Tests.Client
{
    /// <summary>
    /// The desktop program's parts that touch no WPF type, as the program joins them: launch arguments, the
    /// PIN login's messages, the REST services and the cardmgmt launch URL against the stand-in.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Built on first use and shared by every test in the class, so the SoftHSM card is made
        /// once per run.
        /// </summary>
        private static readonly Lazy<SoftHsmCard> clientCard = new Lazy<SoftHsmCard>(() => SoftHsmCard.Make("Client Card"));
        private readonly SoftHsmCard card = clientCard.Value;

        /// <summary>The login of the program's screens (AuthenticationBaseViewModel touches no WPF type).</summary>
        private class PinLogin : AuthenticationBaseViewModel { }

        public void Dispose()
        {
            // Drops the PerformTokenLoginRequest handler that the launch test registers under this
            // instance; otherwise it would stay in the process-wide messenger after the test.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        private void LoggedIn(IToken token)
        {
            // Login returns an error message on failure and null on success, so null here means
            // PIN1 was verified on the token.
            Assert.Null(new PinLogin().Login(token, PinType.PIN1, StringUtils.ToSecureString(SoftHsmCard.Pin1)));
        }

        [Fact]
        public void VerifyArgumentsAcceptsNothingASithsUrlOrTheHideFlag()
        {
            Assert.True(ApplicationManager.VerifyArguments(new string[0]));
            Assert.True(ApplicationManager.VerifyArguments(new[] { "siths://authenticate" }));
            Assert.True(ApplicationManager.VerifyArguments(new[] { Constants.StartFlagHide }));
            Assert.False(ApplicationManager.VerifyArguments(new[] { "https://example.org/authenticate" }));
            Assert.False(ApplicationManager.VerifyArguments(new[] { "siths://authenticate", Constants.StartFlagHide }));
        }

        [Fact]
        public void SithsUrlGivesTheActionAndItsDecodedParameters()
        {
            // Parameters are percent-decoded: %2B yields a literal plus and %20 a space, so the
            // challenge reads "a+b c".
            var cardMgmt = new SithsUrl("siths://cardmgmt?url=ws%3A%2F%2F127.0.0.1%3A8080%2Fwebsocket&challenge=a%2Bb%20c");
            Assert.Equal((SithsUrl.CardMgmtAction, "ws://127.0.0.1:8080/websocket", "a+b c"), (cardMgmt.Action, cardMgmt.GetParameter("url"), cardMgmt.GetParameter("challenge")));
            Assert.Equal(SithsUrl.AuthenticateAction, new SithsUrl("siths://authenticate").Action);
            var sign = new SithsUrl("siths://sign?message=Jag%20godk%C3%A4nner");
            Assert.Equal((SithsUrl.SignAction, "Jag godkänner"), (sign.Action, sign.GetParameter("message")));
            var unblock = new SithsUrl("siths://unblock?token=abc123");
            // A parameter missing from the query gives null rather than throwing.
            Assert.Equal((SithsUrl.UnblockAction, "abc123", null), (unblock.Action, unblock.GetParameter("token"), unblock.GetParameter("message")));
            // Both a missing // after the scheme and a non-siths scheme raise FormatException.
            Assert.Throws<FormatException>(() => new SithsUrl("siths:cardmgmt"));
            Assert.Throws<FormatException>(() => new SithsUrl("https://example.org/?url=x"));
        }

        [Fact]
        public void LoginTellsAWrongPinTheFinalTryAndALockedPin()
        {
            // A fresh card, so that locking its PIN2 cannot disturb the shared one.
            IToken token = SoftHsmCard.Make().Token;
            var login = new PinLogin();
            // Each wrong PIN costs a try. The first reports a wrong PIN, the second warns of the
            // final try, and the third locks the PIN, after which even the correct PIN2 gets
            // PinLocked.
            Assert.Equal(Resources.Authentication_WrongPin, login.Login(token, PinType.PIN2, StringUtils.ToSecureString("000000")));
            Assert.Equal(Resources.Authentication_WrongPinFinalTry, login.Login(token, PinType.PIN2, StringUtils.ToSecureString("000000")));
            login.Login(token, PinType.PIN2, StringUtils.ToSecureString("000000"));
            Assert.Equal(Resources.Authentication_PinLocked, login.Login(token, PinType.PIN2, StringUtils.ToSecureString(SoftHsmCard.Pin2)));
        }

        [Fact]
        public void AuthenticationServiceRegistersThenAuthenticatesTheCard()
        {
            IToken token = card.Token;
            var tokenInfo = new Tokens.Models.TokenInfo(token);
            X509Certificate2 certificate = token.GetCertificates(PinType.PIN1).First();
            string credentialId = CertUtils.GetCredentialId(certificate);
            var start = new StartRequest() { CredentialIds = new List<string> { credentialId } };
            using (var cms = new CmsStandIn())
            {
                var service = new AuthenticationService(cms.AuthenticationServiceUrl);
                // Before registration, Start refuses the credential and lists its raw id;
                // base64url-encoding that id gives back credentialId.
                var notRegistered = Assert.Throws<NotRegisteredException>(() => service.Start(start));
                Assert.Equal(credentialId, Base64Utils.Base64UrlEncode(Assert.Single(notRegistered.UnregisteredCredentialIds)));
                // GetPendingRegistrations asks the service which of the card's certificates it
                // does not know; exactly the PIN1 certificate is unknown.
                var pending = Assert.Single(RegistrationUtils.GetPendingRegistrations(tokenInfo, service));
                Assert.Equal(certificate, Assert.Single(pending.UnregisteredCertificates));

                // Registration uses the card's key, so PIN1 is verified first.
                LoggedIn(token);
                // RegisterCertificate returns the registered credential id as bytes, which must
                // equal each credential's decoded key.
                Assert.All(tokenInfo.CredentialIds, credential =>
                    Assert.Equal(Base64Utils.Base64UrlDecode(credential.Key), RegistrationUtils.RegisterCertificate(credential.Value, token, service)));
                Assert.Empty(RegistrationUtils.GetPendingRegistrations(tokenInfo, service));
                AuthenticationUtils.Authenticate(token, service);

                string challenge = service.Start(start).Challenge;
                // A signature over a different challenge is rejected as a REST error, but not as
                // an AuthorizationException, which is kept for refused credentials.
                var refused = Assert.Throws<RestServiceException>(() => service.Finish(credentialId, challenge, AuthenticationUtils.SignChallenge(token, PinType.PIN1, certificate, challenge + "x")));
                Assert.IsNotType<AuthorizationException>(refused);
            }
            // Started with credentialId on its refused list, the service answers Start with
            // AuthorizationException.
            using (var cms = new CmsStandIn("card_admin", credentialId))
            {
                Assert.Throws<AuthorizationException>(() => new AuthenticationService(cms.AuthenticationServiceUrl).Start(start));
            }
        }

        [Fact]
        public void CardMgmtServiceUnblockGivesThePukForTheUnblockToken()
        {
            var fetch = new FetchPukInfo() { TokenId = card.SerialNumber, FetchPukEntries = new List<FetchPukEntry> { new FetchPukEntry() { PinType = PinType.PIN2, Type = UnblockType.Puk } } };
            using (var cms = new CmsStandIn())
            {
                var service = new CardMgmtService(cms.CardMgmtServiceUrl);
                // The unblock token comes from the unblock launch URL that CmsStandIn printed at
                // start.
                PukInfo pukInfo = service.Unblock(fetch, new SithsUrl(cms.UnblockLaunchUrl).GetParameter("token"));
                Assert.Equal(card.SerialNumber, pukInfo.TokenId);
                // The PUK returned for PIN2 must match the one in the SoftHSM PUK file that
                // CmsStandIn was given.
                Assert.Equal(SoftHsmCard.Puk2, Assert.Single(pukInfo.PukEntries, entry => entry.PinType == PinType.PIN2).Value);
                // An unknown unblock token is refused as an authorization failure.
                Assert.Throws<AuthorizationException>(() => service.Unblock(fetch, "wrong"));
            }
        }

        [Fact]
        public void CardMgmtLaunchUrlConnectsAndTheServiceIsAnswered()
        {
            // ActiveTokenId picks the shared card as the token that the card management session
            // serves.
            var tokenService = new TokenService() { ActiveTokenId = card.SerialNumber };
            var errors = new List<string>();
            tokenService.RegisterRequests(this, null);
            // Answers each login request by verifying PIN1 on the requested token and then calling
            // the success callback, so the session can go on without a screen.
            WeakReferenceMessenger.Default.Register<PerformTokenLoginRequest>(this, (r, m) => { LoggedIn(m.Token); m.SuccessCallback(); });
            using (var cms = new CmsStandIn())
            {
                try
                {
                    // Errors from both steps are collected in the list, which must still be empty
                    // at the end.
                    tokenService.InitializeCardMgmt(null, error => errors.Add(error.Message));
                    tokenService.ConnectCardMgmt(new SithsUrl(cms.CardMgmtLaunchUrl), errors.Add);
                    // The server must first report the connection as verified for this card's name
                    // and then receive ConnectionVerifiedResp.
                    cms.Expect("CONNECT verified", card.Name);
                    cms.Expect("RESPONSE", "ConnectionVerifiedResp");

                    cms.Send($"GetTokenReq {{\"tokenId\":\"{card.SerialNumber}\"}}");
                    Assert.Contains($"\"tokenId\":\"{card.SerialNumber}\"", cms.Expect("RESPONSE", "GetTokenResp"));

                    cms.Send("ReAuthenticateReq {\"challenge\":\"again\"}");
                    // The response line is "RESPONSE " followed by JSON whose body holds the
                    // echoed challenge and the signature.
                    JToken signed = JObject.Parse(cms.Expect("RESPONSE", "ReAuthenticateResp").Substring("RESPONSE ".Length))["body"];
                    Assert.Equal("again", (string)signed["challenge"]);
                    X509Certificate2 certificate = card.Token.GetCertificates(PinType.PIN1).First();
                    // The signature must verify over the UTF-8 bytes of the challenge with the
                    // card's PIN1 certificate.
                    Assert.True(CertUtils.VerifySignature(System.Text.Encoding.UTF8.GetBytes("again"), signed["signature"].ToObject<byte[]>(), certificate));
                    Assert.Empty(errors);
                }
                finally
                {
                    // Runs even when the test fails, so CardMgmtManager is disconnected and
                    // unregistered before the next test initializes it.
                    CmsStandIn.Release(CardMgmtManager.Instance);
                }
            }
        }
    }
}
