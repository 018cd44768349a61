using System;
using AuthenticationClient.Models;
using AuthenticationClient.Utils;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Internal;
using Common.Models;
using Common.Models.Messages.Internal;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Tokens;
using Tokens.Implementations;
using Tokens.Models.Messages.Internal;
using Xunit;
using PinType = Tokens.Models.PinType;

namespace Security.Tests.EndToEnd
{
    /// <summary>
    /// CardMgmtManager connected over a real WebSocket to the card management service stand-in
    /// (stubs/CmsServer, started here); the test answers the UI's messages as the desktop program does.
    /// </summary>
    public class CmsStandInTests : IDisposable
    {
        /// <summary>
        /// Static and lazy, so "Cms Card" is made once per test process even though xUnit builds a
        /// new instance for every test.
        /// </summary>
        private static readonly Lazy<SoftHsmCard> cmsCard = new Lazy<SoftHsmCard>(() => SoftHsmCard.Make("Cms Card"));
        private readonly SoftHsmCard card = cmsCard.Value;
        private readonly CmsStandIn server = new CmsStandIn();
        /// <summary>
        /// The manager's PerformUnblockRequest messages and error callbacks land in these queues,
        /// so a test can wait for them with a timeout instead of racing the WebSocket threads.
        /// </summary>
        private readonly BlockingCollection<object> ui = new BlockingCollection<object>();
        private readonly BlockingCollection<CardMgmtServiceException> errors = new BlockingCollection<CardMgmtServiceException>();
        private readonly ICardMgmtManager manager = CardMgmtManager.Instance;
        private readonly X509Certificate2 certificate;

        public CmsStandInTests()
        {
            IToken token = card.Token;
            certificate = token.GetCertificates(PinType.PIN1).First();
            var messenger = WeakReferenceMessenger.Default;
            messenger.Register<GetActiveTokenRequest>(this, (r, m) => m.Reply(new Tokens.Models.TokenInfo(card.Token)));
            messenger.Register<GetClientConfigurationRequest>(this, (r, m) => m.Reply(new ClientConfiguration()));
            messenger.Register<PerformRefreshTokensRequest>(this, (r, m) => { TokenManager.Instance.RefreshTokens(); m.Reply(true); });
            // The handler logs in with Pin1 and then calls SuccessCallback, which lets the manager
            // continue as if the user had typed the PIN.
            messenger.Register<PerformTokenLoginRequest>(this, (r, m) => { Login(m.Token, m.PinType, SoftHsmCard.Pin1); m.SuccessCallback(); });
            messenger.Register<PerformUnblockRequest>(this, (r, m) => ui.Add(m));
            // The provider lambda builds its AuthenticationInfo from the certificate and serial
            // number taken above, so both must be set before this call.
            manager.Initialize(null, () => new AuthenticationInfo { Certificate = certificate, TokenId = card.SerialNumber, ReaderId = "" }, errors.Add);
        }

        public void Dispose()
        {
            CmsStandIn.Release(manager);
            // The handlers sit on the process-wide default messenger, so they are removed here
            // before the next test's constructor registers its own.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            server.Dispose();
        }

        private static void Login(IToken token, PinType pinType, string pin)
        {
            // A second login on a card that is already logged in raises
            // CKR_USER_ALREADY_LOGGED_IN, as TokenTests shows. Swallowing it lets the handler and
            // SignWithCard call this any number of times.
            try { token.Login(pinType, StringUtils.ToSecureString(pin)); }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { }
        }

        private (string url, string challenge) LaunchUrl()
        {
            var launchUrl = new SithsUrl(server.CardMgmtLaunchUrl);
            return (launchUrl.GetParameter("url"), launchUrl.GetParameter("challenge"));
        }

        private byte[] SignWithCard(string challenge)
        {
            Login(card.Token, PinType.PIN1, SoftHsmCard.Pin1);
            // Signing needs a PIN1 login, which is done first.
            return AuthenticationUtils.SignChallenge(card.Token, PinType.PIN1, certificate, challenge);
        }

        [Fact]
        public void ConnectsAndAnswersTheServiceOverTheWebSocket()
        {
            var (url, challenge) = LaunchUrl();
            manager.Connect(url, challenge, SignWithCard(challenge), certificate);
            server.Expect("CONNECT verified", "card_admin");
            server.Expect("RESPONSE", "ConnectionVerifiedResp");

            server.Send($"GetTokenReq {{\"tokenId\":\"{card.SerialNumber}\"}}");
            Assert.Contains($"\"tokenId\":\"{card.SerialNumber}\"", server.Expect("RESPONSE", "GetTokenResp"));

            // A blocked PIN2 is unblocked with the PUK that the service finds for the card.
            for (int i = 0; i < 3; i++)
            {
                // The card's PIN counters allow 3 tries, so three wrong PINs block PIN2. Each
                // failure is expected and ignored.
                try { card.Token.Login(PinType.PIN2, StringUtils.ToSecureString("0000")); } catch (Pkcs11Exception) { }
            }
            Assert.True(card.Token.IsPinBlocked(PinType.PIN2));
            server.Send($"InitUnblockPinReq {{\"tokenId\":\"{card.SerialNumber}\"}}");
            server.Expect("RESPONSE", "InitUnblockPINResp");
            Assert.True(ui.TryTake(out object request, 60000), "the UI got no PerformUnblockRequest");
            var unblock = Assert.IsType<PerformUnblockRequest>(request);
            // The PUK info arrives as CMS enveloped data, which is opened in three steps. This
            // call extracts the encrypted content key, the card decrypts that key below, and
            // PerformDelayDecryptCmsData then opens the content with it.
            Assert.True(CmsUtils.PrepareDelayDecryptCmsData(unblock.EncryptedPukInfoCms, out byte[] algorithm, out byte[] key, out byte[] attributes));
            byte[] contentKey;
            using (IMechanism mechanism = card.Token.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
            {
                // This RSA-PKCS decryption uses the PIN1 key of the connection certificate and
                // relies on the PIN1 login left by SignWithCard.
                contentKey = card.Token.Decrypt(PinType.PIN1, manager.GetConnectionInfo().Certificate, key, mechanism);
            }
            byte[] pukInfoMessage = CmsUtils.GetCmsDataContent(CmsUtils.PerformDelayDecryptCmsData(algorithm, contentKey, attributes));
            PukInfo pukInfo = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(pukInfoMessage)).GetBody<PukInfo>();
            Assert.Equal(card.SerialNumber, pukInfo.TokenId);
            // Exactly one entry must be for PIN2, and its value must equal the card's Puk2.
            Assert.Equal(SoftHsmCard.Puk2, Assert.Single(pukInfo.PukEntries, e => e.PinType == PinType.PIN2).Value);

            // A card that comes is told to the service.
            SoftHsmCard.Make();
            server.Expect("EVENT", "TOKEN_INSERTED");

            manager.Disconnect();
            server.Expect("EVENT", "CLIENT_CLOSED");
        }

        [Fact]
        public void RefusesAWrongSignature()
        {
            var (url, challenge) = LaunchUrl();
            manager.Connect(url, challenge, SignWithCard(challenge + "x"), certificate);
            server.Expect("CONNECT refused");
            // The refusal reaches the test only through the error handler passed to Initialize,
            // which is given up to 30 seconds.
            Assert.True(errors.TryTake(out var error, 30000), "the error handler was not called");
            Assert.False(manager.IsConnected());
        }
    }
}
