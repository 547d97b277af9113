using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Timers;

using NLog;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// Entry point that links the browser extension (standard input and output) with the desktop
    /// application (named pipe) and relays messages both ways.
    /// </summary>
    public static class ChromeExtensionCommunicator
    {
        private const string PipeName = "requestChromeEventPipe";
        /// <summary>
        /// Time, in milliseconds, that the extension has to reply after a message is forwarded to
        /// it before an error goes back to the application.
        /// </summary>
        private const int ResponseTimeoutIntervalInMilliseconds = 7000;
        private static PipeServer pipeServer;//for comunication with our C#
        private static ChromeNativeMessagingIO chromeNativeMessagingIO;//for comunication with the Chrome extension
        private static Timer extensionTimeoutTimer;
        private static bool shouldProcessShotDown = false;
        /// <summary>
        /// Held while a reply is written to the pipe client and the pipe is reset, so the read loop
        /// and the timeout do not do so at the same time.
        /// </summary>
        private static readonly object pipeLock = new object();

        
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        public static void Main()
        {
            try
            {
                shouldProcessShotDown = false;

                // Runs first, so an older copy cannot keep holding the pipe name that this
                // instance is about to create.
                KillOldProcesses();
                
                InitializePipeServer();

                //start listening to chrome web extension
                chromeNativeMessagingIO = new ChromeNativeMessagingIO();
                // Blocks until the browser closes standard input; everything after this runs only
                // at shutdown.
                BeginListeningToChromeExtension();

                // Set before closing the pipe so SendMessageToPipeServer stops restarting the
                // listener.
                shouldProcessShotDown = true;

                pipeServer.Close();

                logger.Info("Server is up and running");

            }
            catch (Exception ex)
            {
                // Startup and shutdown errors are reported to the application instead of being
                // thrown.
                SendMessageToPipeServer(ex.ToString());
            }
        }

        /// <summary>
        /// Initializes the pipe server by the prefix specified <see cref=" PipeName"/> and begins to listen to the client pipe
        /// </summary>
        private static void InitializePipeServer()
        {
            pipeServer = new PipeServer(PipeName);
            pipeServer.ClientMessageRecieved += PipeClientMessageRecieved;

            try
            {
                pipeServer.ListenForPipeClient();
            }
            catch (Exception)
            {
                ReinitializePipeServer();
            }
        }

        /// <summary>
        /// Kills old processes since chrome sometimes has delays when using native messaging, and might open too many running processes. 
        /// </summary>
        private static void KillOldProcesses()
        {
            var runningCurrentProcess = Process.GetCurrentProcess();
            // Matches by process name only, so every other process with the same name is killed.
            var runningProcesses = Process.GetProcessesByName(runningCurrentProcess.ProcessName);
            foreach (var runningProcess in runningProcesses)
            {
                //skip the current process and kill the other existing processes
                if (runningCurrentProcess.Id != runningProcess.Id)
                {
                    try
                    {
                        runningProcess.Kill();
                    }
                    catch (Win32Exception ex1)
                    {
                        logger.ErrorException("Error while trying to kill old opened process - process was terminating or can't be terminated", ex1);
                    }
                    catch (InvalidOperationException ex2)
                    {
                        logger.ErrorException("Error while trying to kill old opened process - process has already exited", ex2);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Closes the pipe server and begins to listen to the client pipe again
        /// </summary>
        private static void ReinitializePipeServer()
        {
            pipeServer.ListenForPipeClient();
        }

        /// <summary>
        /// Begins running the host process of the chrome extension and waits for messages from the chrome web extension
        /// </summary>
        private static void BeginListeningToChromeExtension()
        {
            logger.Info("Begin listening to chrome extension");
            try
            {
                string recievedText;
                // An empty string from Read means input has ended, so the loop exits.
                while ((recievedText = chromeNativeMessagingIO.Read()) != String.Empty && !String.IsNullOrEmpty(recievedText))
                {
                    // A reply arrived, so the pending timeout must not fire.
                    StopExtensionTimeoutTimer();
                    SendMessageToPipeServer(recievedText);
                }
            }
            catch (Exception ex)
            {
                // The error is the waiting client's reply, so its timeout must not fire later on
                // the next client.
                StopExtensionTimeoutTimer();
                SendMessageToPipeServer("Exception occured while trying to read message from chrome extension. Exception: " + ex);

                // Resumes reading after an error; repeated failures each add another stack frame.
                BeginListeningToChromeExtension();
            }
          
        }

        /// <summary>
        /// Writes the message to the pipe client and begins listening for the client again, unless the process is shutting down.
        /// </summary>
        private static void SendMessageToPipeServer(string message)
        {
            lock (pipeLock)
            {
                try
                {
                    pipeServer.WriteMessageToClient(message);
                }
                finally
                {
                    //the pipe server has to be reinitialized to listen for the next client
                    if (!shouldProcessShotDown)
                    {
                        // A new pipe instance is created after every message so the next client
                        // connection can be accepted.
                        ReinitializePipeServer();
                    }

                }
            }

        }

        private static void StopExtensionTimeoutTimer()
        {
            if (extensionTimeoutTimer != null)
            {
                extensionTimeoutTimer.Stop();
                extensionTimeoutTimer.Elapsed -= OnExtensionResponseTimeout;
            }
        }

        /// <summary>
        /// Invoked when a message has been recieved from the pipe client (by our C# client)
        /// </summary>
        private static void PipeClientMessageRecieved(object sender, PipeMessageRecievedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                //our C# process is running async and we are not directly waiting for C#'s response.
                //If we don't recieve it after some time, tell the pipe server to close connection and start listening again
                //Started before the write, so a quick reply finds this timer to stop.
                extensionTimeoutTimer = new Timer(ResponseTimeoutIntervalInMilliseconds);
                extensionTimeoutTimer.Elapsed += OnExtensionResponseTimeout;
                extensionTimeoutTimer.Start();

                chromeNativeMessagingIO.Write(e.Message);

            }
            else
            {
                // The error is written before the pipe is reset, so the client that sent the empty
                // message still gets the reply.
                pipeServer.WriteMessageToClient("ERROR (ChromeExtensionCommunicator): Empty message sent by the server.");
                ReinitializePipeServer();
            }
        }

        /// <summary>
        /// Invoked when the chrome extension did not respond in time
        /// </summary>
        private static void OnExtensionResponseTimeout(object source, ElapsedEventArgs e)
        {
            // Timer events run on a thread-pool thread, so this handler can run at the same time
            // as the read loop; the lock keeps them apart.
            lock (pipeLock)
            {
                // A reply that came in while this event was on its way has stopped the timer and
                // has already been relayed.
                if (!((Timer)source).Enabled)
                {
                    return;
                }
                extensionTimeoutTimer.Stop();
                extensionTimeoutTimer.Elapsed -= OnExtensionResponseTimeout;
                pipeServer.WriteMessageToClient("ERROR (ChromeExtensionCommunicator): Response timeout, No response from chrome extension.");
                ReinitializePipeServer();
            }
        }

    }
}
