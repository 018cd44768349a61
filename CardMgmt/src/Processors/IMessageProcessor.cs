using CardMgmt.Models;

namespace CardMgmt.Processors
{
    /// <summary>
    /// Processes the requests of the card management service.
    /// </summary>
    public interface IMessageProcessor
    {
        /// <summary>
        /// Processes a request message.
        /// </summary>
        /// <param name="message">The request message.</param>
        /// <returns>The response message, or null when the response is sent later.</returns>
        Message ProcessMessage(Message message);
    }
}
