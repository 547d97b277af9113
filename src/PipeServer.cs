using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

using NLog;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// Serves one client at a time over a message-mode named pipe, raising an event per received
    /// message and writing replies back.
    /// </summary>
    public class PipeServer
    {
        private readonly string pipeName;

        /// <summary>
        /// Time, in milliseconds, before a pipe that could not be created or started is tried again.
        /// </summary>
        private const int RetryDelayInMilliseconds = 1000;
        
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced on every ListenForPipeClient call; only the latest instance is used for reads
        /// and writes.
        /// </summary>
        private NamedPipeServerStream pipeServerStream;
        
        /// <summary>
        /// Initializes the pipe server with the given name
        /// </summary>
        /// <param name="pipeName">Name of the pipe, the username of the current user will be appended to the given name</param>
        public PipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Occurs when a pipe client (our C# application) sends a message 
        /// </summary>
        public event EventHandler<PipeMessageRecievedEventArgs> ClientMessageRecieved;

        /// <summary>
        /// Begins waiting for pipe client (our C# ChromeExtensionCommunicator application) to connect
        /// </summary>
        public void ListenForPipeClient()
        {
            try
            {
                // Any previous stream is closed first so the new instance does not run alongside
                // an old one.
                ClosePipeServer();

                // The user name suffix gives each user their own pipe; message mode keeps each
                // write as one message for IsMessageComplete.
                pipeServerStream = new NamedPipeServerStream(pipeName+Environment.UserName, PipeDirection.InOut,
                    3, PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);

                logger.Info("Begin waiting for client to connect");
                pipeServerStream.BeginWaitForConnection(ClientConnected, pipeServerStream);
            }
            catch (Exception)
            {
                // Any failure to create or start listening is tried again after a delay, with no
                // limit on attempts, from a thread-pool thread so the stack does not grow.
                Task.Delay(RetryDelayInMilliseconds).ContinueWith(task => ListenForPipeClient());
            }

        }

        /// <summary>
        /// Invoked when a pipe client (our C# application) is connected
        /// </summary>
        private void ClientConnected(IAsyncResult ar)
        {
            logger.Info("Client connected!");

            try
            {
                // Ends the wait on the stream it was begun on, which a reset may have replaced since.
                // Throws ObjectDisposedException if that stream was closed while waiting; that case
                // is logged and not retried.
                ((NamedPipeServerStream)ar.AsyncState).EndWaitForConnection(ar);

                WaitToReadMessageFromClient();

            }
            catch (ObjectDisposedException ex)
            {
                logger.ErrorException("Pipe was closed", ex);
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error occured while trying to read message from client, Reseting pipe server and begin listening again.", ex);
                ListenForPipeClient();
            }

        }

        /// <summary>
        /// Waits until the C# application is sending a message through the pipe
        /// </summary>
        private void WaitToReadMessageFromClient()
        {
            logger.Info("Waiting to read message from client");
            // Blocks the callback thread until a whole message arrives.
            var incomingMessage = ReadPipeToEnd();
            logger.Info("Message from client recieved: "+incomingMessage);

            if (ClientMessageRecieved != null)
            {
                ClientMessageRecieved(this, new PipeMessageRecievedEventArgs(incomingMessage));
            }

        }

        /// <summary>
        /// Reads the pipes stream to the end and returns the result
        /// </summary>
        /// <returns>The string message that was sent through the pipe</returns>
        private string ReadPipeToEnd()
        {
            string result = string.Empty;

            // A stream that is disconnected or unreadable yields an empty string, which the event
            // handler treats as an empty message.
            if (pipeServerStream != Stream.Null && pipeServerStream.IsConnected && pipeServerStream.CanRead)
            {
                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    do
                    {
                        var numRead = pipeServerStream.Read(buffer, 0, buffer.Length);
                        if (numRead > 0)
                        {
                            ms.Write(buffer, 0, numRead);
                        }
                    } while (!pipeServerStream.IsMessageComplete && pipeServerStream.CanRead);

                    result = Encoding.UTF8.GetString(ms.ToArray());
                }
            }

            return result;
        }

        /// <summary>
        /// Writes a message to the C# application client
        /// </summary>
        /// <param name="message">String message to pass to the client</param>
        public void WriteMessageToClient(string message)
        {
            logger.Info("Writing message to client");
            if (pipeServerStream != null && pipeServerStream.IsConnected && pipeServerStream.CanWrite)
            {
                var messageAsBytes = Encoding.UTF8.GetBytes(message);
                pipeServerStream.Write(messageAsBytes, 0, messageAsBytes.Length);
                pipeServerStream.Flush();
                // Waits until the client has read everything, so this call can block for as long
                // as the client is slow.
                pipeServerStream.WaitForPipeDrain();
                logger.Info("Finished writing message to client");
            }
            else
            {
                logger.Warn("Cannot write message to pipe client, the pipe stream is unavailable");
            }
        }

        /// <summary>
        /// Closes the pipe server, called before the process finishes running.
        /// </summary>
        public void Close()
        {
            ClosePipeServer();
        }

        /// <summary>
        /// Closes the pipe stream
        /// </summary>
        private void ClosePipeServer()
        {
            try
            {
                if (pipeServerStream != null)
                {
                    pipeServerStream.Close();
                    pipeServerStream.Dispose();
                }

            }
            catch (Exception)
            {
                //ok, seems like there is no connection, no need to close
            }
        }
    }
}
