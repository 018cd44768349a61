using System.Collections.Generic;
using System.Text;

namespace CardMgmt.Stomp
{
    /// <summary>
    /// POCO wrapper for Stomp messages.
    /// </summary>
    public class StompMessage
    {
        /// <summary>The stomp headers of this message</summary>
        public IDictionary<string, string> Headers { get; }

        /// <summary>The body of the message</summary>
        public string Body { get; }

        /// <summary>The command of this message</summary>
        public string Command { get; }

        /// <summary>
        /// Construct a Stomp message given a command.
        /// </summary>
        /// <param name="command">The command the message represents.</param>
        public StompMessage(string command):this(command, string.Empty)
        {

        }

        /// <summary>
        /// Construct a Stomp message given a command, and a body for the message.
        /// </summary>
        /// <param name="command">The command the message represents.</param>
        /// <param name="body">The contents of the message.</param>
        public StompMessage(string command, string body) : this(command, body, new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Construct a Stomp message given a command and a dictionary of Headers.
        /// </summary>
        /// <param name="command">The command the message represents.</param>
        /// <param name="headers">A Header dictionary for the message.</param>
        public StompMessage(string command, IDictionary<string, string> headers):this(command, string.Empty, headers)
        {
        }

        /// <summary>
        /// Construct a Stomp message given a command, a body, and a dictionary of headers.
        /// </summary>
        /// <param name="command">The command the message represents.</param>
        /// <param name="body">The contents of the message.</param>
        /// <param name="headers">A Header dictionary for the message.</param>
        public StompMessage(string command, string body, IDictionary<string, string> headers)
        {
            Command = command;
            Body = body;
            Headers = headers;
        }

        /// <summary>
        /// Get the value of a specified header in this Message if it exists.
        /// </summary>
        /// <param name="header">Header to get the value of.</param>
        /// <returns>The value at the specified header if it exists, otherwise an empty string.</returns>
        public string this[string header]
        {
            get => Headers.ContainsKey(header) ?
                Headers[header] : string.Empty;
            set => Headers[header] = value;
        }

        /// <summary>
        /// Convert a StompMessage to a string, showing everything in the message.
        /// </summary>
        /// <returns>A string representation of a StompMessage.</returns>
        public override string ToString()
        {
            var headers = new StringBuilder();
            foreach (var pair in Headers)
            {
                headers.Append($"({pair.Key}:{pair.Value})");
            }
            return $"Command=[{Command}] Body=[{Body}] Headers=[{headers}]";
        }
    }
}
