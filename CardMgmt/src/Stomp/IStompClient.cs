using System;
using System.Collections.Generic;
using CardMgmt.Models;

namespace CardMgmt.Stomp
{
    /// <summary>
    /// A STOMP client connected to the card management service.
    /// </summary>
    public interface IStompClient : IDisposable
    {
        /// <summary>
        /// Connects to the server and waits until the server has accepted the connection.
        /// </summary>
        /// <param name="headers">Headers of the CONNECT frame.</param>
        void Connect(IDictionary<string, string> headers);

        /// <summary>
        /// Subscribes to a destination; the JSON body of each message received there is handed to the handler.
        /// </summary>
        /// <typeparam name="T">Type into which the JSON body is deserialized.</typeparam>
        /// <param name="destination">The topic to subscribe to.</param>
        /// <param name="headers">Headers of the SUBSCRIBE frame.</param>
        /// <param name="handler">Handler of the messages received.</param>
        void Subscribe<T>(string destination, IDictionary<string, string> headers, EventHandler<T> handler);

        /// <summary>
        /// Sends a message as JSON to a destination.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="destination">The destination to send to.</param>
        /// <param name="headers">Headers of the SEND frame.</param>
        void Send(Message message, string destination, IDictionary<string, string> headers);
    }
}
