using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CardMgmt.Stomp
{
    /// <summary>
    /// Turns Stomp messages into STOMP 1.1 frames and back.
    /// </summary>
    public class StompMessageSerializer
    {
        /// <summary>
        /// Serializes a Stomp message into a STOMP 1.1 frame.
        /// </summary>
        /// <param name="message">The message to serialize.</param>
        /// <returns>The frame: command, header lines, a blank line, the body and a NULL octet.</returns>
        public string Serialize(StompMessage message)
        {
            bool escape = IsEscaped(message.Command);
            var frame = new StringBuilder(message.Command).Append('\n');
            foreach (var header in message.Headers)
            {
                frame.Append(escape ? Escape(header.Key) : header.Key).Append(':').Append(escape ? Escape(header.Value) : header.Value).Append('\n');
            }

            return frame.Append('\n').Append(message.Body).Append('\0').ToString();
        }

        /// <summary>
        /// Deserializes a STOMP 1.1 frame into a Stomp message.
        /// </summary>
        /// <param name="frame">The frame to deserialize.</param>
        /// <returns>The message, or null for a heart-beat (a frame holding only end of lines).</returns>
        public StompMessage Deserialize(string frame)
        {
            var reader = new StringReader(frame);
            string command;
            do
            {
                command = reader.ReadLine();
            }
            while (command == string.Empty);

            if (command == null)
            {
                return null;
            }

            bool escape = IsEscaped(command);
            var headers = new Dictionary<string, string>();
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int separator = line.IndexOf(':');
                string key = escape ? Unescape(line.Substring(0, separator)) : line.Substring(0, separator);
                // A repeated header keeps its first value
                if (!headers.ContainsKey(key))
                {
                    headers[key] = escape ? Unescape(line.Substring(separator + 1)) : line.Substring(separator + 1);
                }
            }

            string body = reader.ReadToEnd();
            int end = body.IndexOf('\0');
            return new StompMessage(command, end < 0 ? body : body.Substring(0, end), headers);
        }

        /// <summary>
        /// STOMP 1.1 escapes the headers of every frame but CONNECT and CONNECTED.
        /// </summary>
        private static bool IsEscaped(string command)
        {
            return command != StompCommand.Connect && command != StompCommand.Connected;
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace(":", "\\c");
        }

        private static string Unescape(string value)
        {
            var unescaped = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char escaped = value[++i];
                    unescaped.Append(escaped == 'n' ? '\n' : escaped == 'c' ? ':' : escaped);
                }
                else
                {
                    unescaped.Append(value[i]);
                }
            }

            return unescaped.ToString();
        }
    }
}
