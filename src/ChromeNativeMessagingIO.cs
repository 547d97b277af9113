using System;
using System.IO;
using System.Text;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// Frames messages for the browser's native messaging channel: a 4-byte little-endian length
    /// header followed by that many UTF-8 bytes, on standard input and output.
    /// </summary>
    public class ChromeNativeMessagingIO
    {
        /// <summary>
        /// Initializes the applications console output settings to UTF-8.
        /// </summary>
        public ChromeNativeMessagingIO()
        {
            // Without this, console text written by the host could use the system code page
            // instead of UTF-8.
            Console.OutputEncoding = Encoding.UTF8;
        }

        /// <summary>
        /// Writes a chunk message to the console (every chrome native host message has to be encoded in a weird way).
        /// For more information refer to: <see cref="https://developer.chrome.com/extensions/nativeMessaging#native-messaging-host-protocol"/>
        /// </summary>
        /// <param name="data">the message to send</param>
        public void Write(string data)
        {
            var encodedMessage = Encoding.UTF8.GetBytes(data);
            var stdout = Console.OpenStandardOutput();
            // Length is sent least significant byte first; a 300-byte payload gives the header 2C
            // 01 00 00.
            stdout.WriteByte((byte)((encodedMessage.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((encodedMessage.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((encodedMessage.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((encodedMessage.Length >> 24) & 0xFF));
            // The header counts encoded bytes, not characters, so multi-byte characters are
            // measured correctly.
            stdout.Write(encodedMessage, 0, encodedMessage.Length);
            // Flushing makes the browser receive the whole frame now instead of waiting on
            // buffered output.
            stdout.Flush();
        }

        /// <summary>
        /// Reads a chunk message from the console (every chrome native host message has to be encoded in a weird way).
        /// For more information refer to: <see cref="https://developer.chrome.com/extensions/nativeMessaging#native-messaging-host-protocol"/>
        /// </summary>
        /// <returns>the read string</returns>
        public string Read()
        {
            var stdin = Console.OpenStandardInput();
            var length = 0;
            var bytes = new byte[4];
            var headerRead = 0;
            // A single Read may return fewer than four bytes, so the loop keeps reading until the
            // header is complete or the stream ends.
            while (headerRead < bytes.Length)
            {
                var headerNumRead = stdin.Read(bytes, headerRead, bytes.Length - headerRead);
                if (headerNumRead <= 0)
                {
                    break;
                }
                headerRead += headerNumRead;
            }
            if (headerRead < bytes.Length)
            {
                // An empty string signals end of input or a truncated header; the caller stops its
                // read loop on it.
                return string.Empty;
            }
            // BitConverter follows machine byte order, which matches the little-endian header on
            // the usual Windows targets.
            length = BitConverter.ToInt32(bytes, 0);
            if (length < 0)
            {
                throw new InvalidDataException("Invalid message length received from the browser: " + length);
            }

            using (var ms = new MemoryStream())
            {
                // The chunk buffer is capped at 64 KB so a large declared length does not allocate
                // it all at once.
                var buffer = new byte[Math.Min(length, 65536)];
                var remaining = length;
                while (remaining > 0)
                {
                    var numRead = stdin.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                    if (numRead <= 0)
                    {
                        // If the stream ends early, the partial payload read so far is returned.
                        break;
                    }
                    ms.Write(buffer, 0, numRead);
                    remaining -= numRead;
                }

                // GetBuffer can be longer than the data written, so only ms.Length bytes are
                // decoded.
                return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }
    }
}
