/*
 * Command names as they appear on a frame's first line. The serializer and the WebSocket client
 * compare against these by string equality, and CONNECT and CONNECTED decide which frames skip
 * header escaping.
 */
namespace CardMgmt.Stomp
{
    /// <summary>
    /// The STOMP 1.1 frame commands used by the client and the server.
    /// </summary>
    public static class StompCommand
    {
        public static readonly string Connect = "CONNECT";
        public static readonly string Connected = "CONNECTED";
        public static readonly string Subscribe = "SUBSCRIBE";
        public static readonly string Unsubscribe = "UNSUBSCRIBE";
        public static readonly string Send = "SEND";
        public static readonly string Message = "MESSAGE";
        public static readonly string Error = "ERROR";
        /// <summary>
        /// Also serves as the receipt id of DISCONNECT, so the matching RECEIPT releases Dispose.
        /// </summary>
        public static readonly string Disconnect = "DISCONNECT";
        public static readonly string Receipt = "RECEIPT";
    }
}
