/*
 * Tests drive the shared CardMgmtManager singleton by handing it requests through its private
 * ProcessCardMgmtMessage method via reflection. Its replies are read from a recording
 * IStompClient, whose sends queue up in a BlockingCollection. The constructor registers this
 * instance on the default WeakReferenceMessenger for the manager's UI requests: some are answered
 * at once, PIN logins are performed on a background task, and the rest are queued in `ui` for the
 * test to take and answer with a response message. Every test instance shares the lazily made card
 * and the manager, so the constructor re-initializes the manager and Dispose releases it and
 * unregisters. Before any request is processed, a test must call Connect, which plants the
 * recorder and nonce and verifies the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Processors;
using CardMgmt.Stomp;
using CardMgmt.Utils;
using Common.Models;
using Common.Models.Messages.Internal;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Net.Pkcs11Interop.Common;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Token.Models;
using Tokens;
using Tokens.Models;
using Tokens.Models.Messages.Internal;
using Xunit;
using ActiveTokenInfo = Tokens.Models.TokenInfo;
using TokenInfo = CardMgmt.Models.TokenInfo;

namespace Security.Tests.CardMgmt
{
    /// <summary>
    /// Requests reach CardMgmtManager as its STOMP subscription hands them on (a recorder stands in for the
    /// connection); the test answers the UI's messages as the desktop program does.
    /// </summary>
    public class CardMgmtManagerTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Created once and shared by every instance of this class. Tests change its login state
        /// and certificates, so each test sets the login state it needs and restores what later
        /// tests read.
        /// </summary>
        private static readonly Lazy<SoftHsmCard> card = new Lazy<SoftHsmCard>(() => SoftHsmCard.Make("CardMgmt Card"));

        private readonly SoftHsmCard Card = card.Value;

        /// <summary>
        /// Singleton: every test shares it, which is why it is released in Dispose and, if still
        /// initialized, again before Initialize.
        /// </summary>
        private readonly CardMgmtManager manager = (CardMgmtManager)CardMgmtManager.Instance;

        private readonly RecordingStompClient stomp = new RecordingStompClient();

        /// <summary>
        /// UI requests recorded by the messenger handlers. Ui&lt;T&gt; takes them in arrival order,
        /// waiting up to 30 seconds.
        /// </summary>
        private readonly BlockingCollection<object> ui = new BlockingCollection<object>();

        /// <summary>
        /// Receives each CardMgmtServiceException the manager reports through the handler given to
        /// Initialize.
        /// </summary>
        private readonly List<CardMgmtServiceException> errors = new List<CardMgmtServiceException>();

        private readonly X509Certificate2 authCertificate;

        private readonly string reader;

        public CardMgmtManagerTests()
        {
            // First() throws if the card has no PIN1 certificate. The download test re-stores this
            // certificate at its end so later instances still find it.
            authCertificate = Card.Token.GetCertificates(PinType.PIN1).First();
            // The PIN1 slot description doubles as the reader id given to the manager and compared
            // in status and reader lists.
            reader = Card.Token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription;
            var messenger = WeakReferenceMessenger.Default;
            messenger.Register<GetActiveTokenRequest>(this, (r, m) => m.Reply(new ActiveTokenInfo(Card.Token)));
            messenger.Register<GetClientConfigurationRequest>(this, (r, m) => m.Reply(new ClientConfiguration()));
            messenger.Register<PerformRefreshTokensRequest>(this, (r, m) => { TokenManager.Instance.RefreshTokens(); m.Reply(true); });
            // The request is recorded first so tests can assert on it. The login and
            // SuccessCallback then run on a pool task, so the messenger callback returns before
            // the login completes.
            messenger.Register<PerformTokenLoginRequest>(this, (r, m) =>
            {
                ui.Add(m);
                Task.Run(() => { m.Token.Login(m.PinType, StringUtils.ToSecureString(Pin(m.PinType))); m.SuccessCallback(); });
            });
            // These are only recorded; the test answers each later by sending the matching
            // response with the same Request.
            messenger.Register<PerformReAuthenticationRequest>(this, (r, m) => ui.Add(m));
            messenger.Register<PerformUnblockRequest>(this, (r, m) => ui.Add(m));
            messenger.Register<PerformActivateTokenRequest>(this, (r, m) => ui.Add(m));
            if (manager.IsInitialized()) { CmsStandIn.Release(manager); }
            // The factory reports the card's PIN1 certificate, serial number and reader as the
            // authenticated identity; status answers echo these.
            manager.Initialize(null, () => new AuthenticationInfo { Certificate = authCertificate, TokenId = Card.SerialNumber, ReaderId = reader }, errors.Add);
        }

        public void Dispose()
        {
            CmsStandIn.Release(manager);
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        /// <summary>
        /// Any PIN type other than PIN1 gets the PIN2 value.
        /// </summary>
        private static string Pin(PinType pinType) => pinType == PinType.PIN1 ? SoftHsmCard.Pin1 : SoftHsmCard.Pin2;

        /// <summary>
        /// Brings a PIN into the wanted state. A login on an already logged-in PIN fails with
        /// CKR_USER_ALREADY_LOGGED_IN, which is ignored; any other error, including one from
        /// Logout, propagates.
        /// </summary>
        private void LogIn(PinType pinType, bool loggedIn)
        {
            try
            {
                if (loggedIn) { Card.Token.Login(pinType, StringUtils.ToSecureString(Pin(pinType))); } else { Card.Token.Logout(pinType); }
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { }
        }

        /// <summary>
        /// Each request gets a fresh GUID id, which Answer then checks in the response topic and
        /// ResponseId. A missing body becomes an empty object.
        /// </summary>
        private static Message Request(MessageNameType name, object body = null) =>
            new Message { Header = new MessageHeader { Name = name, Type = MessageType.Request, Protocol = ProtocolType.Browser, Id = Guid.NewGuid().ToString() }, Body = body ?? new object() };

        /// <summary>Hands a request to the manager as the STOMP client does: parsed from its JSON.</summary>
        private void Deliver(Message request) =>
            typeof(CardMgmtManager).GetMethod("ProcessCardMgmtMessage", Private).Invoke(manager, new object[] { stomp, JsonConvert.DeserializeObject<Message>(request.ToJson()) });

        /// <summary>The next message sent on the response topic, answering the request.</summary>
        private Message Answer(Message request, MessageNameType name)
        {
            // Takes the next recorded send, not a matching one. A reply to a different request
            // therefore fails here, which lets tests assert the order of replies.
            Assert.True(stomp.Sent.TryTake(out var sent, 30000), "no response to " + request.Header.Name);
            // Connect sets the nonce to "nonce", so a request with id "abc" must be answered on
            // the response topic followed by "/nonce/abc".
            Assert.Equal($"{CardMgmtManager.OutgoingResponseTopic}/nonce/{request.Header.Id}", sent.Item1);
            Assert.Equal(request.Header.Id, sent.Item2.Header.ResponseId);
            Assert.Equal(name, sent.Item2.Header.Name);
            return sent.Item2;
        }

        /// <summary>
        /// Fits only requests whose reply does not wait on a UI response; otherwise the 30-second
        /// wait in Answer fails.
        /// </summary>
        private Message Process(Message request, MessageNameType name)
        {
            Deliver(request);
            return Answer(request, name);
        }

        private static ErrorNameType Error(Message response)
        {
            // Error replies keep the request's response name but carry type Error and an ErrorInfo
            // body.
            Assert.Equal(MessageType.Error, response.Header.Type);
            return response.GetBody<ErrorInfo>().Name;
        }

        private T Ui<T>()
        {
            Assert.True(ui.TryTake(out var request, 30000), "the UI got no " + typeof(T).Name);
            // IsType demands the exact type, so a different UI request taken first fails the test.
            return Assert.IsType<T>(request);
        }

        private void Connect(ConnectionModeType mode)
        {
            // Planting the recorder and nonce skips the real connect and authentication; the
            // ConnectionVerifiedReq then sets the mode.
            typeof(CardMgmtManager).GetField("stompClient", Private).SetValue(manager, stomp);
            typeof(CardMgmtManager).GetField("clientNonce", Private).SetValue(manager, "nonce");
            Process(MessageUtils.CreateConnectionVerifiedReq(mode), MessageNameType.ConnectionVerifiedResp);
        }

        [Fact]
        public void GetStatusReq_AnswersOnlyAfterConnectionVerified_WithItsMode()
        {
            // The recorder is set but the connection is not verified, so the status request must
            // get no reply.
            typeof(CardMgmtManager).GetField("stompClient", Private).SetValue(manager, stomp);
            Deliver(MessageUtils.CreateGetStatusReq());
            // Checked right after the synchronous call; a late reply would instead be taken by
            // Answer further down.
            Assert.Empty(stomp.Sent);

            Connect(ConnectionModeType.CardAdministrator);
            var status = Process(MessageUtils.CreateGetStatusReq(), MessageNameType.GetStatusResp).GetBody<StatusInfo>();
            // ConnectionModeType.CardAdministrator shows up as
            // AuthenticationModeType.CardAdministrator. The reader and certificate come from the
            // AuthenticationInfo factory.
            Assert.Equal(AuthenticationModeType.CardAdministrator, status.Mode);
            Assert.Equal(ConnectionStatusType.Active, status.ConnectionStatus);
            Assert.Equal(StatusType.Success, status.Administrator.Status);
            Assert.Equal(reader, status.Administrator.ReaderId);
            Assert.Equal(authCertificate.RawData, status.Administrator.CertificateInfo.CertificateData);
        }

        [Fact]
        public void GetTokenReq_FindsCardByTokenIdOrReaderId()
        {
            Connect(ConnectionModeType.SelfService);
            var byId = Process(Request(MessageNameType.GetTokenReq, new GetTokenReq { TokenId = Card.SerialNumber }), MessageNameType.GetTokenResp).GetBody<TokenInfo>();
            Assert.Equal(Card.SerialNumber, byId.TokenId);
            Assert.Equal(TokenContainerType.HardToken, byId.TokenContainer);
            // The PIN infos list PIN1 before PIN2, and the card holds one certificate per PIN,
            // hence two.
            Assert.Equal(new[] { PinType.PIN1, PinType.PIN2 }, byId.PinInfos.Select(pin => pin.PinId).ToArray());
            Assert.All(byId.PinInfos, pin => Assert.Equal(PinStatusType.PinActive, pin.Status));
            Assert.Equal(2, byId.Certificates.Count);

            var byReader = Process(MessageUtils.CreateGetTokenReq(reader), MessageNameType.GetTokenResp).GetBody<TokenInfo>();
            Assert.Equal(Card.SerialNumber, byReader.TokenId);

            // An unknown id still answers with GetTokenResp, but as an error reply.
            var unknown = Process(Request(MessageNameType.GetTokenReq, new GetTokenReq { TokenId = "unknown" }), MessageNameType.GetTokenResp);
            Assert.Equal(ErrorNameType.TokenNotFound, Error(unknown));
        }

        [Fact]
        public void ListReadersReq_SelfServiceGivesTheActiveCard_CardAdminAllOtherReaders()
        {
            // A second card, so the administrator list has a reader besides the active one.
            string otherReader = SoftHsmCard.Default.Token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription;
            Connect(ConnectionModeType.SelfService);
            var readers = Process(MessageUtils.CreateListReadersReq(), MessageNameType.ListReadersResp).GetBody<ListReadersResp>().Readers;
            var selfService = Assert.Single(readers);
            Assert.Equal((reader, ReaderType.Card, true, Card.SerialNumber), (selfService.ReaderId, selfService.Type, selfService.HasToken, selfService.TokenId));

            // Disconnect comes before reconnecting, so the second ConnectionVerifiedReq sets the
            // new mode.
            manager.Disconnect();
            Connect(ConnectionModeType.CardAdministrator);
            readers = Process(Request(MessageNameType.ListReadersReq, new ListReadersReq { OnlyProcessableCards = true }), MessageNameType.ListReadersResp).GetBody<ListReadersResp>().Readers;
            // The expected list is TokenManager's processable readers minus the active card's
            // reader, in the same order.
            var expected = TokenManager.Instance.GetAvailableReaders(true).Select(r => r.ReaderId).Where(r => r != reader);
            Assert.Equal(expected, readers.Select(r => r.ReaderId));
            Assert.Contains(otherReader, expected);
        }

        [Fact]
        public void GenCsrReq_AuthenticationKeyWithPin1_SignatureKeyAfterPin2Login()
        {
            Connect(ConnectionModeType.CardAdministrator);
            // PIN1 is logged in and PIN2 logged out, so only the signature key needs a UI login.
            LogIn(PinType.PIN1, true);
            LogIn(PinType.PIN2, false);
            foreach (var (pinType, keySpecType) in new[] { (PinType.PIN1, KeySpecType.Authentication), (PinType.PIN2, KeySpecType.Signature) })
            {
                string keyId = CertUtils.GenerateKeyId(Card.Token.GetCertificates(pinType).First());
                // The key id is that of the card's existing certificate for the PIN, so the CSR
                // must be made with that certificate's key.
                var response = Process(MessageUtils.CreateGenCsrReq(Card.SerialNumber, "CN=CardMgmt Card", keySpecType, AlgorithmType.Rsa, "2048", keyId), MessageNameType.GenCsrResp).GetBody<GenCsrResp>();
                var csr = new Pkcs10CertificationRequest(response.Csr);
                // Verify checks the CSR's signature with the public key it contains.
                Assert.True(csr.Verify());
                Assert.Equal(keyId, CertUtils.GenerateKeyId(csr));
                Assert.Equal(keyId, response.KeyId);
            }
            // Exactly one login was requested, and it was for PIN2. The authentication key needed
            // none.
            Assert.Equal(PinType.PIN2, Ui<PerformTokenLoginRequest>().PinType);
            Assert.Empty(ui);

            var noKeyId = MessageUtils.CreateGenCsrReq(Card.SerialNumber, "CN=CardMgmt Card", KeySpecType.Authentication, AlgorithmType.Rsa, "2048");
            // Without a key id the request is refused as InvalidKeySpec.
            Assert.Equal(ErrorNameType.InvalidKeySpec, Error(Process(noKeyId, MessageNameType.GenCsrResp)));
        }

        [Fact]
        public void GenCsrReq_SignatureKeyOfItsCard_WhenAnotherCardIsProcessedDuringThePin2Login()
        {
            Connect(ConnectionModeType.CardAdministrator);
            LogIn(PinType.PIN2, false);
            var other = MessageUtils.CreateLogoutPinReq(SoftHsmCard.Default.SerialNumber, new List<PinType> { PinType.PIN2 });
            // The messenger allows one handler per recipient and message type, so the
            // constructor's handler is removed before this one is added.
            WeakReferenceMessenger.Default.Unregister<PerformTokenLoginRequest>(this);
            WeakReferenceMessenger.Default.Register<PerformTokenLoginRequest>(this, (r, m) =>
            {
                // A request for the other card is processed synchronously inside the PIN2 login,
                // before the login completes.
                Deliver(other);
                m.Token.Login(m.PinType, StringUtils.ToSecureString(SoftHsmCard.Pin2));
                m.SuccessCallback();
            });
            string keyId = CertUtils.GenerateKeyId(Card.Token.GetCertificates(PinType.PIN2).First());
            var request = MessageUtils.CreateGenCsrReq(Card.SerialNumber, "CN=CardMgmt Card", KeySpecType.Signature, AlgorithmType.Rsa, "2048", keyId);
            Deliver(request);
            // The interleaved request must be answered first. The CSR must still use the PIN2 key
            // of the card whose request started the login.
            Answer(other, MessageNameType.LogoutPinResp);
            Assert.Equal(keyId, CertUtils.GenerateKeyId(new Pkcs10CertificationRequest(Answer(request, MessageNameType.GenCsrResp).GetBody<GenCsrResp>().Csr)));
        }

        [Fact]
        public void DownloadCertReq_StoresAndDeletesReplaced_DelCertReqDeletes()
        {
            Connect(ConnectionModeType.CardAdministrator);
            var ca = CertUtils.GenerateRsaKeyPair();
            // Issues a new certificate for the authentication certificate's public key, signed by
            // a freshly generated CA key.
            var issued = new X509Certificate2(CertUtils.GenerateSignedCertificate(new X509Name("CN=CardMgmt Card"), DotNetUtilities.FromX509Certificate(authCertificate).GetPublicKey(), new X509Name("CN=CardMgmt CA"), ca.Private).GetEncoded());
            string keyId = CertUtils.GenerateKeyId(issued);

            // The last argument lists certificates to replace. Intersect keeps only the issued
            // serial, so the old authentication certificate must be gone and the new one stored.
            var stored = Process(MessageUtils.CreateDownloadCertReq(Card.SerialNumber, keyId, issued.RawData, new List<byte[]> { authCertificate.RawData }), MessageNameType.DownloadCertResp).GetBody<TokenInfo>();
            Assert.Equal(new[] { issued.SerialNumber }, stored.Certificates.Select(c => c.SerialNumber).Intersect(new[] { issued.SerialNumber, authCertificate.SerialNumber }));
            // Single() also proves the replaced certificate was deleted from the card, not just
            // hidden from the reply.
            Assert.Equal(issued.RawData, Card.Token.GetCertificates(PinType.PIN1).Single().RawData);

            var deleted = Process(MessageUtils.CreateDelCertReq(Card.SerialNumber, issued.RawData), MessageNameType.DelCertResp).GetBody<TokenInfo>();
            Assert.DoesNotContain(issued.SerialNumber, deleted.Certificates.Select(c => c.SerialNumber));
            Assert.Empty(Card.Token.GetCertificates(PinType.PIN1));

            // Stores the original authentication certificate again, since the constructor of later
            // tests reads it.
            Process(MessageUtils.CreateDownloadCertReq(Card.SerialNumber, keyId, authCertificate.RawData), MessageNameType.DownloadCertResp);
            // Missing certificate data fails as ServerError.
            Assert.Equal(ErrorNameType.ServerError, Error(Process(MessageUtils.CreateDownloadCertReq(Card.SerialNumber, keyId, null), MessageNameType.DownloadCertResp)));
        }

        [Fact]
        public void ReAuthenticateReq_AnsweredWhenTheUiHasSignedTheChallenge()
        {
            Connect(ConnectionModeType.SelfService);
            var request = MessageUtils.CreateReAuthenticateReq("challenge");
            Deliver(request);
            var reAuthentication = Ui<PerformReAuthenticationRequest>();
            Assert.Equal("challenge", reAuthentication.Request.GetBody<ReAuthenticateReq>().Challenge);
            // Nothing is answered until the UI returns the signed challenge.
            Assert.Empty(stomp.Sent);

            var signed = new SignedChallengeInfo { Algorithm = SignatureAlgorithmType.RsaSha256, Challenge = "challenge", Signature = new byte[] { 1 }, Certificate = authCertificate.RawData };
            WeakReferenceMessenger.Default.Send(new PerformReAuthenticationResponse { Request = reAuthentication.Request, SignedChallenge = signed });
            var response = Answer(request, MessageNameType.ReAuthenticateResp);
            // The algorithm must appear in the JSON as its signature-method identifier string, not
            // as the enum name.
            Assert.Contains("\"alg\":\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\"", response.ToJson());
            Assert.Equal("challenge", response.GetBody<SignedChallengeInfo>().Challenge);
        }

        /// <summary>The FetchPukInfo of a delay-signed CMS answer, verified with the authentication certificate.</summary>
        private FetchPukInfo VerifiedFetchPukInfo(Message response, Func<Message, byte[]> cms)
        {
            // The cms selector picks the CMS bytes from the reply. VerifyCmsData checks the
            // signature against the authentication certificate's public key and returns the signed
            // content, which is a UTF-8 JSON message whose body is the FetchPukInfo.
            byte[] content = CmsUtils.VerifyCmsData(cms(response), DotNetUtilities.FromX509Certificate(authCertificate));
            return JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(content)).GetBody<FetchPukInfo>();
        }

        [Fact]
        public void BlockPinReq_InitUnblockPinReq_ProcessUnblockPinReq_AfterPin1Login()
        {
            Connect(ConnectionModeType.SelfService);
            var blocked = Process(MessageUtils.CreateBlockPinReq(Card.SerialNumber, new List<PinType> { PinType.PIN2 }), MessageNameType.BlockPinResp).GetBody<TokenInfo>();
            Assert.Equal(PinStatusType.PinBlocked, blocked.PinInfos.Single(pin => pin.PinId == PinType.PIN2).Status);
            Assert.True(Card.Token.IsPinBlocked(PinType.PIN2));
            // An empty PIN list fails validation.
            Assert.Equal(ErrorNameType.MessageValidation, Error(Process(MessageUtils.CreateBlockPinReq(Card.SerialNumber, new List<PinType>()), MessageNameType.BlockPinResp)));

            // Signing the CMS needs PIN1: the login is requested and the request processed again
            LogIn(PinType.PIN1, false);
            var init = MessageUtils.CreateInitUnblockPinReq(new FetchPukInfo { TokenId = Card.SerialNumber });
            Deliver(init);
            // PIN1 was logged out, so signing the CMS first asks the UI for a PIN1 login.
            Assert.Equal(PinType.PIN1, Ui<PerformTokenLoginRequest>().PinType);
            var fetchPukInfo = VerifiedFetchPukInfo(Answer(init, MessageNameType.InitUnblockPinResp), m => m.GetBody<InitUnblockPinResp>().CmsFetchPukInfo);
            Assert.Equal(Card.SerialNumber, fetchPukInfo.TokenId);
            // Only PIN2 is blocked, so there is one entry, for its PUK.
            var entry = Assert.Single(fetchPukInfo.FetchPukEntries);
            Assert.Equal((PinType.PIN2, UnblockType.Puk), (entry.PinType, entry.Type));

            var process = MessageUtils.CreateProcessUnblockPinReq(new byte[] { 1, 2 });
            // The encrypted PUK bytes go to the UI with the active card's id, and the reply waits
            // for the UI's response.
            Deliver(process);
            var unblock = Ui<PerformUnblockRequest>();
            Assert.Empty(stomp.Sent);
            Assert.Equal(Card.SerialNumber, unblock.TokenId);
            Assert.Equal(new byte[] { 1, 2 }, unblock.EncryptedPukInfoCms);
            // The test does the unblock itself, as the desktop program would, before reporting
            // success.
            Card.Token.UnblockPIN(PinType.PIN2, StringUtils.ToSecureString(SoftHsmCard.Pin2), StringUtils.ToSecureString(SoftHsmCard.Puk2));
            WeakReferenceMessenger.Default.Send(new PerformUnblockResponse { Request = unblock.Request, TokenId = unblock.TokenId });
            var unblocked = Answer(process, MessageNameType.ProcessUnblockPinResp).GetBody<TokenInfo>();
            Assert.All(unblocked.PinInfos, pin => Assert.Equal(PinStatusType.PinActive, pin.Status));

            // A response without a token id for the same request is answered, under the same
            // request id, as a ClientError.
            WeakReferenceMessenger.Default.Send(new PerformUnblockResponse { Request = unblock.Request });
            Assert.Equal(ErrorNameType.ClientError, Error(Answer(process, MessageNameType.ProcessUnblockPinResp)));
        }

        [Fact]
        public void InitActivateTokenReq_ForAnotherCard_AsksPin1OfTheActiveCardThatSigns_ProcessActivateTokenReq()
        {
            string other = SoftHsmCard.Default.SerialNumber;
            Connect(ConnectionModeType.CardAdministrator);
            LogIn(PinType.PIN1, false);
            var init = MessageUtils.CreateInitActivateTokenReq(new FetchPukInfo { TokenId = other });
            Deliver(init);
            // The login is asked of the active card, whose PIN1 key signs, not of the card being
            // activated.
            Assert.Equal(Card.SerialNumber, Ui<PerformTokenLoginRequest>().Token.GetSerialNumber());
            var fetchPukInfo = VerifiedFetchPukInfo(Answer(init, MessageNameType.InitActivateTokenResp), m => m.GetBody<InitActivateTokenResp>().CmsFetchPukInfo);
            // That single login was the only UI request.
            Assert.Empty(ui);
            Assert.Equal(other, fetchPukInfo.TokenId);
            // Activation lists entries for both PINs of the other card, PIN1 first.
            Assert.Equal(new[] { PinType.PIN1, PinType.PIN2 }, fetchPukInfo.FetchPukEntries.Select(entry => entry.PinType).ToArray());

            var process = MessageUtils.CreateProcessActivateTokenReq(new byte[] { 3 });
            Deliver(process);
            var activate = Ui<PerformActivateTokenRequest>();
            Assert.Empty(stomp.Sent);
            Assert.Equal(other, activate.TokenId);
            WeakReferenceMessenger.Default.Send(new PerformActivateTokenResponse { Request = activate.Request, TokenId = activate.TokenId });
            Assert.Equal(other, Answer(process, MessageNameType.ProcessActivateTokenResp).GetBody<TokenInfo>().TokenId);
        }

        [Fact]
        public void LogoutPinReq_LogsOut_APinNotLoggedInIsAlreadyLoggedOut()
        {
            Connect(ConnectionModeType.CardAdministrator);
            LogIn(PinType.PIN1, true);
            LogIn(PinType.PIN2, false);
            // Logging out PIN2, which is not logged in, counts as success and needs no UI.
            Process(MessageUtils.CreateLogoutPinReq(Card.SerialNumber, new List<PinType> { PinType.PIN1, PinType.PIN2 }), MessageNameType.LogoutPinResp);
            Assert.Empty(ui);
            // Logs PIN1 back in for later tests; the logout above left it logged out.
            Card.Token.Login(PinType.PIN1, StringUtils.ToSecureString(SoftHsmCard.Pin1));
        }

        [Fact]
        public void CloseReq_DisconnectsAfterCloseResp_UnsupportedMessageIsRefused()
        {
            Connect(ConnectionModeType.CardAdministrator);
            // An unsupported request gets an error reply named Unknown.
            var unsupported = Process(Request(MessageNameType.InitCardReq), MessageNameType.Unknown);
            Assert.Equal(ErrorNameType.MessageNotSupported, Error(unsupported));

            Process(Request(MessageNameType.CloseReq), MessageNameType.CloseResp);
            Assert.True(stomp.Disposed);
            // The recorder was disposed and the close flag is clear again once the close has been
            // carried out.
            Assert.False(manager.CloseConnectionRequested);
        }

        [Fact]
        public void ErrorConnectResp_CallsErrorHandlerAndDisconnects()
        {
            Connect(ConnectionModeType.CardAdministrator);
            var authenticationResponse = typeof(CardMgmtManager).GetMethod("ProcessAuthenticationResponse", Private);
            // A successful ConnectResp neither reports an error nor disconnects.
            authenticationResponse.Invoke(manager, new object[] { stomp, MessageUtils.CreateConnectResp("id") });
            Assert.Empty(errors);
            Assert.False(stomp.Disposed);

            var refused = MessageUtils.CreateErrorResp(MessageNameType.ConnectResp, ErrorNameType.InvalidSession, "bad signature", "id");
            // The error reply goes through JSON as delivered messages do, so its body arrives
            // parsed and not as the original object.
            authenticationResponse.Invoke(manager, new object[] { stomp, JsonConvert.DeserializeObject<Message>(refused.ToJson()) });
            // The error reaches the handler given to Initialize, with the ErrorInfo name and
            // message.
            Assert.Equal(ErrorNameType.InvalidSession, Assert.Single(errors).RelatedError.Name);
            Assert.Equal("bad signature", errors[0].Message);
            Assert.True(stomp.Disposed);
        }

        [Fact]
        public void RequestBeforeTokenManagerIsInitialized_Throws()
        {
            var processor = new MessageProcessor(null);
            // A TokenManager that was never initialized is planted, so processing any request
            // throws InvalidOperationException.
            typeof(MessageProcessor).GetField("tokenManager", Private).SetValue(processor, new TokenManager());
            Assert.Throws<InvalidOperationException>(() => processor.ProcessMessage(MessageUtils.CreateGetStatusReq()));
            // Drops the processor's messenger registrations so it does not receive later tests'
            // messages.
            WeakReferenceMessenger.Default.UnregisterAll(processor);
        }

        /// <summary>
        /// Connect and Subscribe do nothing; requests reach the manager only through Deliver.
        /// </summary>
        private class RecordingStompClient : IStompClient
        {
            public BlockingCollection<Tuple<string, Message>> Sent { get; } = new BlockingCollection<Tuple<string, Message>>();

            public bool Disposed { get; private set; }

            public void Connect(IDictionary<string, string> headers) { }

            public void Subscribe<T>(string destination, IDictionary<string, string> headers, EventHandler<T> handler) { }

            /// <summary>
            /// Stores the destination with a JSON round-tripped copy, so tests read the message as
            /// a receiver would parse it.
            /// </summary>
            public void Send(Message message, string destination, IDictionary<string, string> headers) =>
                Sent.Add(Tuple.Create(destination, JsonConvert.DeserializeObject<Message>(message.ToJson())));

            /// <summary>
            /// Only sets a flag, which the close and error tests read.
            /// </summary>
            public void Dispose() => Disposed = true;
        }
    }
}
