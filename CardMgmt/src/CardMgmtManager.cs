using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Processors;
using CardMgmt.Stomp;
using CardMgmt.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Common.Models;
using Common.Utils;
using Newtonsoft.Json;
using NLog;
using PCSC.Monitoring;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Tokens;

namespace CardMgmt
{
    /// <inheritdoc/>
	public partial class CardMgmtManager : ICardMgmtManager
	{
		/// <summary>Variable responsible for logging. </summary>
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>Variable that stores a reference to the only instance of this class.</summary>
		private static ICardMgmtManager instance;

		/// <summary>Lock object guarding creation of the singleton instance. </summary>
		private static readonly object mutex = new object();

		/// <summary>Flag indicating whether this instance has been initialized. </summary>
		private static bool initialized = false;

		/// <summary>Flag indicating whether this instance is connected to the WS server. </summary>
		private static bool connected = false;

		/// <summary>STOMP client used to communicate with the WS server. </summary>
		private IStompClient stompClient;

		/// <summary>STOMP headers used for all communication with WS server. </summary>
		private Dictionary<string, string> stompHeaders;

		/// <summary>STOMP version used for communication with WS server. </summary>
		private static readonly string AcceptableStompVersion = "1.1";

		public static readonly string IncomingRequestTopic = "/topic/client/request";
		public static readonly string OutgoingResponseTopic = "/websocket/client/response";
		public static readonly string AuthenticationRequestTopic = "/websocket/client/connect";
		public static readonly string AuthenticationResponseTopic = "/topic/client/connectresp";
		public static readonly string OutgoingEventTopic = "/websocket/client/event";

		/// <summary>The message processor used to process and dispatch incoming messages. </summary>
		private IMessageProcessor messageProcessor;

		/// <summary>The current connection mode. </summary>
		private static ConnectionModeType connectionMode = ConnectionModeType.NotAuthenticated;

		/// <summary>The client nonce used... </summary>
		private string clientNonce;

		/// <summary>Error handler for error callback. </summary>
		private Action<CardMgmtServiceException> errorHandler;

		/// <summary>The active certificate. </summary>
		private X509Certificate2 activeCertificate;

		/// <summary>Indicates if the client should close the connection to the server. </summary>
		public bool CloseConnectionRequested { get; set; }

		/// <summary>The keep-alive timer. </summary>
		private System.Threading.Timer keepAliveTimer;

		/// <summary>
		/// Declare a private constructor in order to make it a singleton.
		/// </summary>
		private CardMgmtManager() { }

		/// <inheritdoc/>
		public ICardMgmtManager Initialize(ILocalConfiguration settings, Func<AuthenticationInfo> getAuthenticationInfo, Action<CardMgmtServiceException> errorHandler = null)
		{
			this.errorHandler = errorHandler;
			stompHeaders = new Dictionary<string, string> { { "accept-version", AcceptableStompVersion } };
			if (Log.IsDebugEnabled) { Log.Debug("Using STOMP headers: {0}", JsonConvert.SerializeObject(stompHeaders)); }

			TokenManager.Instance.TokensChanged += TokensChanged;
			messageProcessor = new MessageProcessor(getAuthenticationInfo);
			WeakReferenceMessenger.Default.Register<Message>(this, (r, m) =>
			{
				if (Log.IsDebugEnabled) { Log.Debug("Sending delayed card management response message: {0}", m != null ? m.ToJson(NullValueHandling.Ignore) : "<empty>"); }
				stompClient.Send(m, $"{OutgoingResponseTopic}/{clientNonce}/{m.Header.ResponseId}", stompHeaders);
			});
			WeakReferenceMessenger.Default.Register<GetConnectionModeRequest>(this, (r, m) =>
			{
				Log.Debug("Received GetConnectionModeRequest");
				m.Reply(connectionMode);
			});

			initialized = true;
			return instance;
		}

		/// <inheritdoc/>
		public bool IsInitialized()
		{
			return initialized;
		}

		/// <inheritdoc/>
		public void Connect(string serviceUrl, string challenge, byte[] challengeSignature, X509Certificate2 signatureCertificate)
		{
			try
			{
				if (connected)
				{
					Log.Debug("Client was already connected. disconnecting previous connection");
					Disconnect(false);
				}

				clientNonce = challenge;
				Log.Debug("Using client nonce: {0}", clientNonce);

				Log.Debug("Connecting to {0}", serviceUrl);
				stompClient = new StompWebsocketClient(serviceUrl);
				stompClient.Connect(stompHeaders);

				Message message = MessageUtils.CreateConnectReq(challenge, signatureCertificate, challengeSignature);
				Log.Debug("Subscribing to topic {0}", IncomingRequestTopic);
				stompClient.Subscribe<Message>($"{IncomingRequestTopic}/{clientNonce}", stompHeaders, ProcessCardMgmtMessage);
				stompClient.Subscribe<Message>($"{AuthenticationResponseTopic}/{clientNonce}/{message.Header.Id}", stompHeaders, ProcessAuthenticationResponse);
				connected = true;
				activeCertificate = signatureCertificate;

				Log.Debug("Starting to keep the connection alive (Interval = {0} ms).", Constants.CardMgmtKeepAliveInterval);
				keepAliveTimer = new System.Threading.Timer(SendKeepAlive, null, Constants.CardMgmtKeepAliveInterval, Constants.CardMgmtKeepAliveInterval);

				if (Log.IsDebugEnabled) { Log.Debug("Sending authentication request: {0}", message.ToJson(NullValueHandling.Ignore)); }
				stompClient.Send(message, $"{AuthenticationRequestTopic}/{clientNonce}", stompHeaders);
			}
			catch (Exception e)
			{
				Log.Error("Error while connecting to card management service: {0}", e.Message);
			}
		}

		/// <inheritdoc/>
		public bool SendEvent(MessageNameType eventName, object body = null)
		{
			bool sent = false;

			try
			{
				if (connected && (connectionMode != ConnectionModeType.NotAuthenticated))
				{
					Message message = MessageUtils.CreateEventMessage(eventName, body);
					if (Log.IsDebugEnabled) { Log.Debug("Sending card management event message: {0}", message.ToJson(NullValueHandling.Ignore)); }
					stompClient.Send(message, $"{OutgoingEventTopic}/{clientNonce}", stompHeaders);
					sent = true;
				}
				else
				{
					Log.Debug("Event not sent since we dont have a websocket connection: {0}", eventName);
				}
			}
			catch (Exception e)
			{
				Log.Error("Error while sending event: {0}", e.Message);
			}

			return sent;
		}

		/// <summary>
		/// Returns the singleton instance of this class.
		/// </summary>
		public static ICardMgmtManager Instance
		{
			get
			{
				lock (mutex)
				{
					// Create a new instance if it doesn't already exists.
					if (instance == null)
					{
						instance = new CardMgmtManager();
					}

					return instance;
				}
			}
		}

		/// <inheritdoc/>
		public void Disconnect(bool delayed = false)
		{
			if (delayed)
			{
				// Closing actual connection is postponed, because the timeout thread that closes the connection executes on a child thread and it wont take affect until it actually runs
				// (and since we are on the card management thread, we actually have to reply to the client before we close the connection.
				CloseConnectionRequested = true;
				return;
			}

			try
			{
				if (keepAliveTimer != null)
				{
					keepAliveTimer.Dispose();
				}

				Log.Debug("Sending client closed event to card management service");
				Instance.SendEvent(MessageNameType.ClientClosedEvent);

				if (stompClient != null)
				{
					Log.Debug("Disconnecting from card management service");
					stompClient.Dispose();
					stompClient = null;
				}

				connected = false;
				connectionMode = ConnectionModeType.NotAuthenticated;
				activeCertificate = null;
				stompHeaders = new Dictionary<string, string> { { "accept-version", AcceptableStompVersion }	};
			}
			catch (Exception e)
			{
				Log.Error("Error while disconnecting from card management service: {0}", e.Message);
			}
		}

		/// <inheritdoc/>
		public bool IsConnected()
		{
			return connected;
		}

		/// <summary>
		/// Callback function called when a card management message is received from the server.
		/// </summary>
		/// <param name="sender">Who sent the message</param>
		/// <param name="message">The card management message</param>
		private void ProcessCardMgmtMessage(object sender, Message message)
		{
			try
			{
				if (Log.IsDebugEnabled) { Log.Debug("Received card management request message: {0}", message.ToJson(NullValueHandling.Ignore)); }

				if (connectionMode == ConnectionModeType.NotAuthenticated)
				{
					// We should really only be able to receive the verified message in this state
					if (message.Header.Name == MessageNameType.ConnectionVerifiedReq)
					{
						var verified = message.GetBody<Models.Messages.Cms.ConnectionVerifiedReq>();
						connectionMode = verified.Mode;
						var response = MessageUtils.CreateConnectionVerifiedResp(message.Header.Id);
						Log.Info($"Connection verified request received ({verified.Mode}), sending connection verified response: {response.ToJson(NullValueHandling.Ignore)}");
						stompClient.Send(response, $"{OutgoingResponseTopic}/{clientNonce}/{message.Header.Id}", stompHeaders);
					}
					else
					{
						Log.Error("Cannot process card management message when not authenticated");
					}
				}
				else
				{
					Message response = messageProcessor.ProcessMessage(message);
					if (response != null)
					{
						if (Log.IsDebugEnabled) { Log.Debug("Sending card management response message: {0}", response != null ? response.ToJson(NullValueHandling.Ignore) : "<empty>"); }
						stompClient.Send(response, $"{OutgoingResponseTopic}/{clientNonce}/{message.Header.Id}", stompHeaders);
					}

					if (CloseConnectionRequested)
					{
						Log.Info("Close connection requested. Disconnecting from card management server");
						Disconnect();
						CloseConnectionRequested = false;
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("Error while processing card management message: {0}", e.Message);
			}
		}

		/// <summary>
		/// Callback function called when the token list changes.
		/// </summary>
		/// <param name="sender">Who sent the event</param>
		/// <param name="args">Event arguments</param>
		private async void TokensChanged(object sender, EventArgs args)
		{
			await Task.Run(() =>
			{
				try
				{
					if (args is DeviceChangeEventArgs changeArgs)
					{
						List<string> attachedList = new List<string>();

						foreach (var readerName in changeArgs.AttachedReaders)
						{
							attachedList.Add(readerName);
							SendEvent(MessageNameType.ReaderAddedEvent, new ReaderInfo { ReaderId = readerName, Type = ReaderType.Physical, HasToken = false });
						}

						List<string> detachedList = new List<string>();
						foreach (var readerName in changeArgs.DetachedReaders)
						{
							detachedList.Add(readerName);
							SendEvent(MessageNameType.ReaderRemovedEvent, new ReaderInfo { ReaderId = readerName, Type = ReaderType.Physical, HasToken = false });
						}

						Log.Debug("Card reader event received (attachedReaders=[{0}], detachedReaders=[{1}])", string.Join(",", attachedList), string.Join(",", detachedList));
					}
					else if (args is CardStatusEventArgs cardStatus)
					{
						if (cardStatus.State == PCSC.SCRState.Present)
						{
							SendEvent(MessageNameType.TokenInsertedEvent, new ReaderInfo { ReaderId = cardStatus.ReaderName, Type = ReaderType.Physical, HasToken = true });
						}
						else if (cardStatus.State == PCSC.SCRState.Empty)
						{
							SendEvent(MessageNameType.TokenRemovedEvent, new ReaderInfo { ReaderId = cardStatus.ReaderName, Type = ReaderType.Physical, HasToken = false });
						}

						Log.Debug("Card event received (readerName={0}, ATR={1})", cardStatus.ReaderName, HexUtils.ToHexString(cardStatus.Atr));
					}
					else
					{
						Log.Debug("Unexpected event arguments received on TokenChange callback: {0}", args.GetType().Name);
					}
				}
				catch (Exception e)
				{
					Log.Error("An error occurred during TokenChange event: {0}", e.Message);
				}
			});
		}

		/// <summary>
		/// Invokes the initialized error handler (if any).
		/// </summary>
		/// <param name="error">The card management service error</param>
		private void InvokeErrorHandler(CardMgmtServiceException error)
		{
			// Only invoke if there is callback
			if (errorHandler != null)
			{
				Log.Debug("Invoking error handler");
				errorHandler.Invoke(error);
			}
			else
			{
				Log.Debug("No error handler specified");
			}
		}

		/// <inheritdoc/>
		public ConnectionInfo GetConnectionInfo()
		{
			if (!connected) { return null; }

			return new ConnectionInfo { Certificate = activeCertificate };
		}

		/// <summary>
		/// Sends a keep-alive event to the server.
		/// </summary>
		/// <param name="state"></param>
		private static void SendKeepAlive(object state)
		{
			try
			{
				if (connected)
				{
					Instance.SendEvent(MessageNameType.ClientKeepAlive);
				}
			}
			catch (Exception e)
			{
				Log.Error("Failed to send keep-alive event: {0}", e.Message);
			}
		}
	}
}
