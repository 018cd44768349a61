/*
 * Checks StompMessageSerializer in both directions. Serialize writes the command line, the escaped
 * headers, a blank line, the body and a closing NUL. Deserialize reads such frames back, including
 * frames with CRLF line ends and a leading heartbeat newline.
 */
using System.Collections.Generic;
using CardMgmt.Stomp;
using Xunit;

namespace Security.Tests.CardMgmt
{
    public class StompTests
    {
        private readonly StompMessageSerializer serializer = new StompMessageSerializer();

        [Fact]
        public void Frame_RoundTripsWithEscapedHeaders()
        {
            // The colon, the newline and the backslash are each escaped in headers: ':' becomes
            // \c, a newline becomes \n and a backslash is doubled, as the StartsWith below spells
            // out.
            var headers = new Dictionary<string, string> { { "destination", "/topic/a:b" }, { "note", "line1\nback\\slash" } };
            var frame = serializer.Serialize(new StompMessage("SEND", "{\"a\":\"b\\nc\"}\n", headers));
            Assert.StartsWith("SEND\ndestination:/topic/a\\cb\nnote:line1\\nback\\\\slash\n\n", frame);
            Assert.EndsWith("\0", frame);

            // The body holds its own escaped JSON and a trailing newline, and these must come back
            // untouched, because the frame ends only at the NUL.
            var parsed = serializer.Deserialize(frame);
            Assert.Equal("SEND", parsed.Command);
            Assert.Equal(headers, parsed.Headers);
            Assert.Equal("{\"a\":\"b\\nc\"}\n", parsed.Body);

            // CONNECT and CONNECTED headers are not escaped
            Assert.Equal("CONNECT\nhost:a\\c\n\n\0", serializer.Serialize(new StompMessage("CONNECT", new Dictionary<string, string> { { "host", "a\\c" } })));
            Assert.Equal("a\\c", serializer.Deserialize("CONNECTED\nversion:a\\c\n\n\0")["version"]);
        }

        [Fact]
        public void MessageFrame_KeepsBodyNewlinesAndFirstOfRepeatedHeaders()
        {
            // The frame opens with a heartbeat newline, uses CRLF line ends, repeats message-id as
            // 7 then 8, and ends with a NUL followed by a newline; the first message-id wins and
            // the CRLF inside the body survives.
            var parsed = serializer.Deserialize("\nMESSAGE\r\nsubscription:sub-1\r\nmessage-id:7\r\nmessage-id:8\r\ndestination:/topic/client/request/n\r\n\r\n{\n \"head\": {}\r\n}\n\0\n");
            Assert.Equal("MESSAGE", parsed.Command);
            Assert.Equal("sub-1", parsed["subscription"]);
            Assert.Equal("7", parsed["message-id"]);
            Assert.Equal("/topic/client/request/n", parsed["destination"]);
            Assert.Equal("{\n \"head\": {}\r\n}\n", parsed.Body);
            // A frame holding only a heartbeat newline yields null rather than a message.
            Assert.Null(serializer.Deserialize("\n"));
        }
    }
}
