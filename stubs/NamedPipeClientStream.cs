// Stand-in, compiled on non-Windows builds only: the client end of a Windows message-mode named
// pipe, as the desktop application holds it, for the NamedPipeServerStream stand-in beside it.
using System;
using System.IO;
using System.IO.Pipes;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// The client end of a message-mode named pipe.
    /// </summary>
    public class NamedPipeClientStream : MessagePipeStream
    {
        private readonly string serverName;
        private readonly string pipeName;
        private readonly PipeDirection direction;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction)
        {
            this.serverName = serverName;
            this.pipeName = pipeName;
            this.direction = direction;
        }

        public PipeTransmissionMode ReadMode { get; set; }

        /// <summary>
        /// Connects to a server instance, trying again while the one reached closes before it
        /// greets this client, as a Windows client waits for a free instance.
        /// </summary>
        /// <param name="timeout">Milliseconds to wait before a <see cref="TimeoutException"/></param>
        public void Connect(int timeout)
        {
            var deadline = Environment.TickCount64 + timeout;
            while (true)
            {
                var client = new System.IO.Pipes.NamedPipeClientStream(serverName, pipeName, direction);
                Pipe = client;
                try
                {
                    client.Connect((int)Math.Max(0, deadline - Environment.TickCount64));
                    var greeting = client.ReadAsync(new byte[1], 0, 1);
                    if (greeting.Wait((int)Math.Max(0, deadline - Environment.TickCount64)) && greeting.Result == 1)
                    {
                        return;
                    }
                }
                catch (AggregateException ex) when (ex.InnerException is IOException)
                {
                    // Reset by an instance that closed: the next one is tried.
                }
                Pipe.Dispose();
                if (Environment.TickCount64 >= deadline)
                {
                    throw new TimeoutException("No pipe server instance took the client in time.");
                }
            }
        }
    }
}
