// Stand-in, compiled on non-Windows builds only: the message mode of Windows named pipes, which
// .NET does not offer elsewhere. Shared by the NamedPipeServerStream and NamedPipeClientStream
// stand-ins beside it; it carries each message over a real byte-mode pipe with its length in front.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// A message-mode pipe end over a byte-mode <see cref="PipeStream"/>: every Write is one
    /// message, sent as a 4-byte little-endian length and that many bytes.
    /// </summary>
    public abstract class MessagePipeStream : Stream
    {
        private readonly byte[] header = new byte[4];
        private int remaining;

        /// <summary>
        /// The byte-mode pipe that carries the messages.
        /// </summary>
        protected PipeStream Pipe { get; set; }

        /// <summary>
        /// True when the last byte of the current message has been read.
        /// </summary>
        public bool IsMessageComplete { get; private set; } = true;

        public bool IsConnected => Pipe != null && Pipe.IsConnected;

        public override bool CanRead => Pipe != null && Pipe.CanRead;

        public override bool CanWrite => Pipe != null && Pipe.CanWrite;

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Reads bytes of the current message, starting the next one when the last has been read
        /// whole. An empty message reads as 0 bytes with the message complete; an other end that
        /// has gone throws an <see cref="IOException"/>.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (IsMessageComplete)
            {
                Pipe.ReadExactly(header);
                remaining = BinaryPrimitives.ReadInt32LittleEndian(header);
            }
            var read = remaining == 0 ? 0 : Pipe.ReadAtLeast(buffer.AsSpan(offset, Math.Min(count, remaining)), 1);
            remaining -= read;
            IsMessageComplete = remaining == 0;
            return read;
        }

        /// <summary>
        /// Sends the bytes as one message.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            var message = new byte[header.Length + count];
            BinaryPrimitives.WriteInt32LittleEndian(message, count);
            Array.Copy(buffer, offset, message, header.Length, count);
            Pipe.Write(message, 0, message.Length);
        }

        public override void Flush()
        {
            Pipe.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Pipe?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
