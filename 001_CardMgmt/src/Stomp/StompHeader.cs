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
    }
}
