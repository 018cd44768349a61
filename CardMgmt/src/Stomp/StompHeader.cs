namespace CardMgmt.Stomp
{
    /// <summary>
    /// A collection of the most common headers used in internal Stomp messages
    /// </summary>
    public static class StompHeader
    {
        // Our message id
        public static readonly string Id = "id";
        // The destination queue/topic the message should be sent to
        public static readonly string Destination = "destination";
        // The content-type of the Body of the message
        public static readonly string ContentType = "content-type";
        // The number of bytes the Body of the message takes up
        public static readonly string ContentLength = "content-length";
        // The id of the subscription a MESSAGE frame is delivered to
        public static readonly string Subscription = "subscription";
        // The host a CONNECT frame is meant for
        public static readonly string Host = "host";
        // The error description of an ERROR frame
        public static readonly string Message = "message";
        // Asks the server to confirm a frame with a RECEIPT frame
        public static readonly string Receipt = "receipt";
        // The receipt that a RECEIPT frame confirms
        public static readonly string ReceiptId = "receipt-id";
    }
}
