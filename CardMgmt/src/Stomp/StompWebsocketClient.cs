using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CardMgmt.Models;
using Newtonsoft.Json;
using NLog;
using WebSocketSharp;

namespace CardMgmt.Stomp
{
    /// <summary>
    /// STOMP 1.1 client over a WebSocket connection.
    /// </summary>
    public class StompWebsocketClient : IStompClient
    {
        /// <summary>Variable responsible for logging. </summary>
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>Time to wait for the server to accept the connection, in milliseconds. </summary>
        private static readonly int ConnectTimeout = 30000;

        private static readonly int ReceiptTimeout = 5000;

        /// <summary>True on the thread that hands a received frame on, which can get no further frame meanwhile.</summary>
        [ThreadStatic]
        private static bool dispatching;

        /// <summary>The WebSocket connection to the server. </summary>
        private readonly WebSocket socket;

        /// <summary>The STOMP frame serializer. </summary>
        private readonly StompMessageSerializer serializer = new StompMessageSerializer();

        /// <summary>The message handlers by subscription id. </summary>
        private readonly ConcurrentDictionary<string, Action<StompMessage>> subscriptions = new ConcurrentDictionary<string, Action<StompMessage>>();

        /// <summary>Completed with the server's CONNECTED (or ERROR) frame. </summary>
        private readonly TaskCompletionSource<StompMessage> connectResponse = new TaskCompletionSource<StompMessage>();

        private readonly ManualResetEventSlim disconnectReceipt = new ManualResetEventSlim();

        /// <summary>The number of subscriptions made, used for their ids. </summary>
        private int subscriptionCount;

        /// <summary>
        /// Creates a client for the STOMP server at the given WebSocket URL.
        /// </summary>
        /// <param name="url">The WebSocket URL (ws:// or wss://).</param>
        public StompWebsocketClient(string url)
        {
            socket = new WebSocket(url);
            socket.OnMessage += (sender, e) => Dispatch(e.Data);
            socket.OnClose += (sender, e) => Log.Debug("WebSocket connection closed ({0}): {1}", e.Code, e.Reason);
            socket.OnError += (sender, e) => Log.Error("WebSocket error: {0}", e.Message);
        }

        /// <inheritdoc/>
        public void Connect(IDictionary<string, string> headers)
        {
            socket.Connect();
            if (socket.ReadyState != WebSocketState.Open)
            {
                throw new IOException($"Could not open WebSocket connection to {socket.Url}");
            }

            var frame = new StompMessage(StompCommand.Connect, new Dictionary<string, string>(headers));
            if (!frame.Headers.ContainsKey(StompHeader.Host))
            {
                frame[StompHeader.Host] = socket.Url.Host;
            }

            Transmit(frame);
            if (!connectResponse.Task.Wait(ConnectTimeout))
            {
                throw new TimeoutException("STOMP server did not answer the CONNECT frame");
            }

            if (connectResponse.Task.Result.Command != StompCommand.Connected)
            {
                throw new IOException($"STOMP server refused the connection: {connectResponse.Task.Result[StompHeader.Message]}");
            }
        }

        /// <inheritdoc/>
        public void Subscribe<T>(string destination, IDictionary<string, string> headers, EventHandler<T> handler)
        {
            string id = $"sub-{Interlocked.Increment(ref subscriptionCount)}";
            subscriptions[id] = message => handler(this, JsonConvert.DeserializeObject<T>(message.Body));

            var frame = new StompMessage(StompCommand.Subscribe, new Dictionary<string, string>(headers));
            frame[StompHeader.Id] = id;
            frame[StompHeader.Destination] = destination;
            Transmit(frame);
        }

        /// <inheritdoc/>
        public void Send(Message message, string destination, IDictionary<string, string> headers)
        {
            var frame = new StompMessage(StompCommand.Send, message.ToJson(), new Dictionary<string, string>(headers));
            frame[StompHeader.Destination] = destination;
            frame[StompHeader.ContentType] = "application/json";
            Transmit(frame);
        }

        /// <summary>
        /// Sends DISCONNECT and closes the WebSocket connection.
        /// </summary>
        public void Dispose()
        {
            if (socket.ReadyState == WebSocketState.Open)
            {
                // The server confirms the DISCONNECT once it has handled the frames sent before it, so that
                // closing the socket does not drop them (STOMP 1.1 graceful disconnect)
                var frame = new StompMessage(StompCommand.Disconnect);
                frame[StompHeader.Receipt] = StompCommand.Disconnect;
                Transmit(frame);
                if (!dispatching)
                {
                    disconnectReceipt.Wait(ReceiptTimeout);
                }
                socket.Close();
            }
        }

        /// <summary>
        /// Sends a frame to the server.
        /// </summary>
        private void Transmit(StompMessage frame)
        {
            if (Log.IsTraceEnabled) { Log.Trace("Sending STOMP frame: {0}", frame); }
            socket.Send(serializer.Serialize(frame));
        }

        /// <summary>
        /// Hands a frame received from the server to whom waits for it.
        /// </summary>
        private void Dispatch(string data)
        {
            dispatching = true;
            try
            {
                StompMessage frame = serializer.Deserialize(data);
                if (frame == null)
                {
                    return;
                }

                if (Log.IsTraceEnabled) { Log.Trace("Received STOMP frame: {0}", frame); }
                if (frame.Command == StompCommand.Message)
                {
                    if (subscriptions.TryGetValue(frame[StompHeader.Subscription], out Action<StompMessage> handler))
                    {
                        handler(frame);
                    }
                    else
                    {
                        Log.Error("Received a message for an unknown subscription: {0}", frame[StompHeader.Subscription]);
                    }
                }
                else if ((frame.Command == StompCommand.Connected || frame.Command == StompCommand.Error) && connectResponse.TrySetResult(frame))
                {
                    Log.Debug("STOMP server answered the connection request: {0}", frame.Command);
                }
                else if (frame.Command == StompCommand.Receipt && frame[StompHeader.ReceiptId] == StompCommand.Disconnect)
                {
                    disconnectReceipt.Set();
                }
                else if (frame.Command == StompCommand.Error)
                {
                    Log.Error("STOMP server sent an error: {0} {1}", frame[StompHeader.Message], frame.Body);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while handling a STOMP frame: {0}", e.Message);
            }
            finally
            {
                dispatching = false;
            }
        }
    }
}
