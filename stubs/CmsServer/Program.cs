/*
 * Stand-in for the card management service (CMS) and the authentication service, which can't be
 * had here. One program on 127.0.0.1:<port>:
 * - the CMS over STOMP 1.1 on a WebSocket at /websocket: it checks the client's ConnectReq (the
 *   signature over the challenge it issued, with the certificate sent), verifies the connection in
 *   the mode it was started with, sends the requests typed on standard input (one a line:
 *   "<MessageNameType> <JSON body>") and prints every response and event it receives. It answers
 *   InitUnblockPinResp / InitActivateTokenResp with the PUKs of the PUK file (written by
 *   stubs/make-card.sh) in an EnvelopedData of a SignedData, and GenCsrResp with a certificate it
 *   issues with its own CA key.
 * - the CMS's REST call for self-service unblock: POST /cms/unblock with the unblock token that it
 *   printed at start as bearer token and a FetchPukInfo gives the PukInfo from the PUK file.
 * - the authentication service (REST, base URL http://127.0.0.1:<port>/auth/): POST start
 *   {credentialIds} gives a fresh challenge, or 404 with the ids it has not registered; POST register
 *   {certificate, signature} registers the certificate's credential id when the signature over the
 *   certificate verifies with its key; POST finish {credentialId, challenge, signature} verifies the
 *   signature over a challenge it issued with the registered certificate. The credential ids given
 *   after the PUK file are refused (403).
 * Everything is computed from what it receives; nothing is canned.
 *
 * Usage: mono CmsServer.exe <port> <self_service|card_admin> <puk file> [refused credential id ...]
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Stomp;
using CardMgmt.Utils;
using Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Tokens.Models;
using WebSocketSharp;
using WebSocketSharp.Server;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace CmsServer
{
    public class Program
    {
        private static readonly object OutputLock = new object();

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: CmsServer.exe <port> <self_service|card_admin> <puk file>");
                Environment.Exit(2);
            }

            var service = new CardManagementService(JsonConvert.DeserializeObject<ConnectionModeType>($"\"{args[1]}\""), args[2]);
            var server = new HttpServer(IPAddress.Loopback, int.Parse(args[0]));
            var authentication = new AuthenticationService(args.Skip(3));
            server.AddWebSocketService("/websocket", () => new StompSession(service));
            server.OnPost += (sender, e) =>
            {
                string body = new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var (status, answer) = e.Request.Url.AbsolutePath == "/cms/unblock"
                    ? service.Unblock(e.Request.Headers["Authorization"], body)
                    : authentication.Handle(e.Request.Url.AbsolutePath, JObject.Parse(body));
                Print($"POST {e.Request.Url.AbsolutePath} {(int)status}");
                byte[] content = Encoding.UTF8.GetBytes(answer != null ? JsonConvert.SerializeObject(answer) : "{}");
                e.Response.StatusCode = (int)status;
                e.Response.ContentType = "application/json";
                e.Response.ContentLength64 = content.Length;
                e.Response.OutputStream.Write(content, 0, content.Length);
                e.Response.Close();
            };
            server.Start();

            Print($"siths://cardmgmt?url={Uri.EscapeDataString($"ws://127.0.0.1:{server.Port}/websocket")}&challenge={Uri.EscapeDataString(service.Challenge)}");
            Print($"siths://unblock?token={Uri.EscapeDataString(service.UnblockToken)}");
            Print($"authentication service: http://127.0.0.1:{server.Port}/auth/, card management service: http://127.0.0.1:{server.Port}/cms/");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                try
                {
                    int space = line.IndexOf(' ');
                    string name = space < 0 ? line : line.Substring(0, space);
                    string body = space < 0 ? "{}" : line.Substring(space + 1);
                    service.SendRequest(ParseName(name), JToken.Parse(body));
                }
                catch (Exception e)
                {
                    Print($"ERROR {e.Message}");
                }
            }
            server.Stop();
        }

        private static MessageNameType ParseName(string name)
        {
            return Enum.TryParse(name, out MessageNameType parsed) ? parsed : JsonConvert.DeserializeObject<MessageNameType>($"\"{name}\"");
        }

        public static string NewRandom()
        {
            byte[] random = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            return HexUtils.ToHexString(random);
        }

        public static void Print(string text)
        {
            lock (OutputLock)
            {
                Console.WriteLine(text);
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// The CMS: one client connection at a time, identified by the challenge (the client's nonce).
    /// </summary>
    public class CardManagementService
    {
        private readonly ConnectionModeType mode;
        private readonly string pukFile;
        private readonly AsymmetricCipherKeyPair caKeyPair = CertUtils.GenerateRsaKeyPair();
        private readonly BcX509Certificate caCertificate;
        private readonly ConcurrentDictionary<string, Message> sentRequests = new ConcurrentDictionary<string, Message>();

        private StompSession session;
        private BcX509Certificate connectionCertificate;

        public CardManagementService(ConnectionModeType mode, string pukFile)
        {
            this.mode = mode;
            this.pukFile = pukFile;
            caCertificate = CertUtils.GenerateSelfSignedCertificate(new X509Name("CN=Card Management Service"), caKeyPair);
            Challenge = Program.NewRandom();
            UnblockToken = Program.NewRandom();
        }

        public string Challenge { get; }

        public string UnblockToken { get; }

        /// <summary>
        /// Self-service unblock: the PUKs of a FetchPukInfo, for the unblock token that was printed at start.
        /// </summary>
        public (HttpStatusCode, object) Unblock(string authorization, string body)
        {
            if (authorization != $"Bearer {UnblockToken}")
            {
                return (HttpStatusCode.Unauthorized, null);
            }
            PukInfo pukInfo = LookUpPuks(pukFile, JsonConvert.DeserializeObject<FetchPukInfo>(body));
            return pukInfo != null ? (HttpStatusCode.OK, pukInfo) : (HttpStatusCode.NotFound, null);
        }

        public void SendRequest(MessageNameType name, JToken body)
        {
            Message message = new Message
            {
                Header = new MessageHeader { Name = name, Type = MessageType.Request, Protocol = ProtocolType.Browser, Id = Guid.NewGuid().ToString() },
                Body = body
            };
            Send(message);
        }

        private void Send(Message message)
        {
            if (session == null)
            {
                throw new InvalidOperationException("No client is connected");
            }
            sentRequests[message.Header.Id] = message;
            session.SendMessage($"{CardMgmtManager.IncomingRequestTopic}/{Challenge}", message);
        }

        /// <summary>
        /// Handles a SEND frame of the client.
        /// </summary>
        public void Receive(StompSession from, string destination, string body)
        {
            Message message = JsonConvert.DeserializeObject<Message>(body);
            if (destination.StartsWith(CardMgmtManager.AuthenticationRequestTopic + "/"))
            {
                Connect(from, destination.Substring(CardMgmtManager.AuthenticationRequestTopic.Length + 1), message);
                return;
            }

            Program.Print($"{(message.Header.Type == MessageType.Event ? "EVENT" : "RESPONSE")} {body}");
            if (message.Header.Type != MessageType.Response)
            {
                return;
            }
            switch (message.Header.Name)
            {
                case MessageNameType.InitUnblockPinResp:
                    SendPukInfo(message.GetBody<InitUnblockPinResp>().CmsFetchPukInfo, MessageUtils.CreateProcessUnblockPinReq);
                    break;
                case MessageNameType.InitActivateTokenResp:
                    SendPukInfo(message.GetBody<InitActivateTokenResp>().CmsFetchPukInfo, MessageUtils.CreateProcessActivateTokenReq);
                    break;
                case MessageNameType.GenCsrResp:
                    IssueCertificate(message);
                    break;
            }
        }

        private void Connect(StompSession from, string nonce, Message message)
        {
            ConnectReq connectReq = message.GetBody<ConnectReq>();
            string topic = $"{CardMgmtManager.AuthenticationResponseTopic}/{nonce}/{message.Header.Id}";
            X509Certificate2 certificate = connectReq.CertData != null ? new X509Certificate2(connectReq.CertData) : null;
            bool verified = nonce == Challenge && connectReq.Challenge == Challenge && certificate != null && connectReq.Signature != null
                && CertUtils.VerifySignature(Encoding.UTF8.GetBytes(connectReq.Challenge), connectReq.Signature, certificate);
            if (!verified)
            {
                Program.Print($"CONNECT refused: the signature over the challenge does not verify ({certificate?.Subject})");
                from.SendMessage(topic, MessageUtils.CreateErrorResp(MessageNameType.ConnectResp, ErrorNameType.InvalidSession, "The signature over the challenge does not verify", message.Header.Id));
                return;
            }

            session = from;
            connectionCertificate = DotNetUtilities.FromX509Certificate(certificate);
            Program.Print($"CONNECT verified: {certificate.Subject} ({JsonConvert.SerializeObject(mode).Trim('"')})");
            from.SendMessage(topic, MessageUtils.CreateConnectResp(message.Header.Id));
            Send(MessageUtils.CreateConnectionVerifiedReq(mode));
        }

        private void SendPukInfo(byte[] cmsFetchPukInfo, Func<byte[], Message> createRequest)
        {
            byte[] content = CmsUtils.VerifyCmsData(cmsFetchPukInfo, connectionCertificate);
            if (content == null)
            {
                Program.Print("ERROR the FetchPukInfo SignedData does not verify with the connection's certificate");
                return;
            }
            FetchPukInfo fetchPukInfo = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(content)).GetBody<FetchPukInfo>();
            PukInfo pukInfo = LookUpPuks(pukFile, fetchPukInfo);
            if (pukInfo == null)
            {
                Program.Print($"ERROR no PUK known for token {fetchPukInfo.TokenId} ({string.Join(",", fetchPukInfo.FetchPukEntries.Select(e => e.PinType))})");
                return;
            }
            byte[] signedPukInfo = CmsUtils.SignCmsData(Encoding.UTF8.GetBytes(MessageUtils.CreatePukInfo(pukInfo).ToJson()), caCertificate, caKeyPair.Private);
            Send(createRequest(CmsUtils.EncryptCmsData(signedPukInfo, new List<BcX509Certificate> { connectionCertificate })));
        }

        /// <summary>
        /// The PUKs of the requested entries, from the PUK file's lines "&lt;token id&gt; &lt;pin1|pin2&gt; &lt;puk&gt;";
        /// null when one of them is unknown.
        /// </summary>
        public static PukInfo LookUpPuks(string pukFile, FetchPukInfo fetchPukInfo)
        {
            var known = File.ReadAllLines(pukFile).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(' '))
                .Where(f => f.Length >= 3 && f[0] == fetchPukInfo.TokenId)
                .ToDictionary(f => JsonConvert.DeserializeObject<PinType>($"\"{f[1]}\""), f => f[2]);
            var entries = new List<PukEntry>();
            foreach (FetchPukEntry entry in fetchPukInfo.FetchPukEntries ?? new List<FetchPukEntry>())
            {
                if (!known.TryGetValue(entry.PinType, out string puk))
                {
                    return null;
                }
                entries.Add(new PukEntry { Type = entry.Type, PinType = entry.PinType, Value = puk });
            }
            return new PukInfo { TokenId = fetchPukInfo.TokenId, PukEntries = entries };
        }

        private void IssueCertificate(Message response)
        {
            GenCsrResp genCsrResp = response.GetBody<GenCsrResp>();
            if (!sentRequests.TryGetValue(response.Header.ResponseId ?? string.Empty, out Message request))
            {
                Program.Print($"ERROR GenCsrResp answers no request that was sent ({response.Header.ResponseId})");
                return;
            }
            var csr = new Pkcs10CertificationRequest(genCsrResp.Csr);
            if (!csr.Verify())
            {
                Program.Print("ERROR the CSR's signature does not verify");
                return;
            }
            CertificationRequestInfo info = csr.GetCertificationRequestInfo();
            BcX509Certificate issued = CertUtils.GenerateSignedCertificate(info.Subject, csr.GetPublicKey(), caCertificate.SubjectDN, caKeyPair.Private);
            Send(MessageUtils.CreateDownloadCertReq(request.GetBody<GenCsrReq>().TokenId, genCsrResp.KeyId, issued.GetEncoded()));
        }
    }

    /// <summary>
    /// The authentication service: registered certificates by credential id, and the challenges it issued.
    /// </summary>
    public class AuthenticationService
    {
        private readonly HashSet<string> refused;
        private readonly ConcurrentDictionary<string, X509Certificate2> registered = new ConcurrentDictionary<string, X509Certificate2>();
        private readonly ConcurrentDictionary<string, bool> challenges = new ConcurrentDictionary<string, bool>();

        public AuthenticationService(IEnumerable<string> refusedCredentialIds)
        {
            refused = new HashSet<string>(refusedCredentialIds);
        }

        public (HttpStatusCode, object) Handle(string path, JObject request)
        {
            switch (path)
            {
                case "/auth/start":
                    var credentialIds = request["credentialIds"]?.ToObject<List<string>>() ?? new List<string>();
                    if (credentialIds.Any(refused.Contains))
                    {
                        return (HttpStatusCode.Forbidden, null);
                    }
                    var unregistered = credentialIds.Where(id => !registered.ContainsKey(id)).ToList();
                    if (credentialIds.Count == 0 || unregistered.Count > 0)
                    {
                        return (HttpStatusCode.NotFound, new { unregisteredCredentialIds = unregistered });
                    }
                    string challenge = Program.NewRandom();
                    challenges[challenge] = true;
                    return (HttpStatusCode.OK, new { challenge });
                case "/auth/register":
                    var certificate = new X509Certificate2(request["certificate"].ToObject<byte[]>());
                    string credentialId = CertUtils.GetCredentialId(certificate);
                    if (refused.Contains(credentialId))
                    {
                        return (HttpStatusCode.Forbidden, null);
                    }
                    if (!CertUtils.VerifySignature(certificate.RawData, request["signature"]?.ToObject<byte[]>(), certificate))
                    {
                        return (HttpStatusCode.BadRequest, null);
                    }
                    registered[credentialId] = certificate;
                    return (HttpStatusCode.OK, new { credentialId });
                case "/auth/finish":
                    credentialId = request.Value<string>("credentialId");
                    string signed = request.Value<string>("challenge");
                    if (refused.Contains(credentialId ?? string.Empty))
                    {
                        return (HttpStatusCode.Forbidden, null);
                    }
                    bool verified = registered.TryGetValue(credentialId ?? string.Empty, out certificate) && challenges.TryRemove(signed ?? string.Empty, out _)
                        && CertUtils.VerifySignature(Encoding.UTF8.GetBytes(signed), request["signature"]?.ToObject<byte[]>(), certificate);
                    return (verified ? HttpStatusCode.OK : HttpStatusCode.BadRequest, null);
                default:
                    return (HttpStatusCode.NotFound, null);
            }
        }
    }

    /// <summary>
    /// One WebSocket connection speaking STOMP 1.1.
    /// </summary>
    public class StompSession : WebSocketBehavior
    {
        private static readonly StompMessageSerializer Serializer = new StompMessageSerializer();
        private readonly CardManagementService service;
        private readonly ConcurrentDictionary<string, string> subscriptions = new ConcurrentDictionary<string, string>();
        private int messageCounter;

        public StompSession(CardManagementService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Only CONNECT, STOMP, SUBSCRIBE, UNSUBSCRIBE, DISCONNECT and SEND reach a branch below.
        /// ACK, NACK, BEGIN, COMMIT and ABORT fall through and get no reply, so transactions are
        /// not supported. A STOMP 1.1 server carries these frames out.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            StompMessage frame = Serializer.Deserialize(e.Data);
            if (frame == null)
            {
                return;
            }
            // Every CONNECT or STOMP frame is answered with version 1.1, whatever accept-version
            // the client sent, and with no heart-beat header, so neither side heart-beats. A STOMP
            // 1.1 server instead picks the highest version both sides accept and answers with an
            // ERROR frame when there is none.
            if (frame.Command == StompCommand.Connect || frame.Command == "STOMP")
            {
                Send(Serializer.Serialize(new StompMessage(StompCommand.Connected, new Dictionary<string, string> { { "version", "1.1" } })));
            }
            else if (frame.Command == StompCommand.Subscribe)
            {
                // The ack header is not read and ACK frames are ignored, so every subscription
                // acts as ack mode auto. A STOMP 1.1 server honours client and client-individual
                // acknowledgement.
                subscriptions[frame[StompHeader.Destination]] = frame[StompHeader.Id];
            }
            else if (frame.Command == StompCommand.Unsubscribe)
            {
                foreach (var subscription in subscriptions.Where(s => s.Value == frame[StompHeader.Id]).ToList())
                {
                    subscriptions.TryRemove(subscription.Key, out _);
                }
            }
            else if (frame.Command == StompCommand.Disconnect && frame.Headers.ContainsKey(StompHeader.Receipt))
            {
                Send(Serializer.Serialize(new StompMessage(StompCommand.Receipt, new Dictionary<string, string> { { StompHeader.ReceiptId, frame[StompHeader.Receipt] } })));
            }
            else if (frame.Command == StompCommand.Send)
            {
                // When Receive throws, the error is only printed. The client gets no ERROR frame
                // and stays connected, unlike a STOMP 1.1 server, which sends ERROR and closes the
                // connection when it cannot process a SEND.
                try
                {
                    service.Receive(this, frame[StompHeader.Destination], frame.Body);
                }
                catch (Exception error)
                {
                    Program.Print($"ERROR {error.Message}");
                }
            }
        }

        public void SendMessage(string destination, Message message)
        {
            if (!subscriptions.TryGetValue(destination, out string subscription))
            {
                throw new InvalidOperationException($"The client has not subscribed to {destination}");
            }
            var headers = new Dictionary<string, string>
            {
                { StompHeader.Destination, destination },
                { StompHeader.Subscription, subscription },
                { "message-id", (++messageCounter).ToString() },
                { StompHeader.ContentType, "application/json" }
            };
            Send(Serializer.Serialize(new StompMessage(StompCommand.Message, message.ToJson(NullValueHandling.Ignore), headers)));
        }
    }
}
