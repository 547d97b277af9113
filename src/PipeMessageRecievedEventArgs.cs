using System;

namespace WebRecorder.ChromeExtensionHost
{
    /// <summary>
    /// Carries one decoded text message received from the pipe client.
    /// </summary>
    public class PipeMessageRecievedEventArgs : EventArgs
    {
        public string Message { get; set; }

        /// <summary>
        /// Initializes the event argument with a string message
        /// </summary>
        /// <param name="message">The string message to pass along with the event</param>
        public PipeMessageRecievedEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
