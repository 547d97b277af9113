// Stand-in, compiled on non-Windows builds only: the server end of a Windows message-mode named
// pipe, which .NET does not offer elsewhere. It wins over System.IO.Pipes.NamedPipeServerStream in
// PipeServer, as a type of the enclosing namespace, and serves the pipe over the real byte-mode
// pipe of the same name (a Unix domain socket).
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// One server instance of a message-mode named pipe.
    /// </summary>
    public class NamedPipeServerStream : MessagePipeStream
    {
        private readonly System.IO.Pipes.NamedPipeServerStream server;
        private bool disposed;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options)
        {
            server = new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances,
                PipeTransmissionMode.Byte, options);
            Pipe = server;
        }

        /// <summary>
        /// Begins waiting for a client; the callback runs once one is accepted, or once this
        /// instance is closed, with a result that carries <paramref name="state"/>.
        /// </summary>
        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            var connection = WaitForConnectionAsync().ContinueWith((task, _) => task.GetAwaiter().GetResult(), state,
                TaskScheduler.Default);
            connection.ContinueWith(task => callback?.Invoke(task), TaskScheduler.Default);
            return connection;
        }

        /// <summary>
        /// Ends the wait: throws what it failed with, an <see cref="ObjectDisposedException"/>
        /// when its instance was closed while waiting.
        /// </summary>
        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Accepts a client and greets it with one byte, so that the client knows an instance
        /// that serves it holds it, and not the backlog of one about to close.
        /// </summary>
        private async Task WaitForConnectionAsync()
        {
            try
            {
                await server.WaitForConnectionAsync();
                server.WriteByte(1);
                server.Flush();
            }
            catch (Exception) when (disposed)
            {
                throw new ObjectDisposedException(GetType().Name, "The pipe was closed while waiting for a client.");
            }
        }

        /// <summary>
        /// Returns once the client holds everything written: a write on the socket returns only
        /// when its bytes are queued at the other end.
        /// </summary>
        public void WaitForPipeDrain()
        {
            Flush();
        }

        protected override void Dispose(bool disposing)
        {
            disposed = true;
            base.Dispose(disposing);
        }
    }
}
