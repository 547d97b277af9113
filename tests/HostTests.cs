/*
 * Starts the built host as a child process, writes and reads length-prefixed frames on its
 * standard streams, and connects clients to its per-user named pipe. Each test creates a Host,
 * which starts the process and kills it on dispose if it is still running. Send opens a fresh
 * client and writes one message. Receive collects one whole reply on a background task. ReadFrame
 * and WriteFrame pair a 4-byte length with a UTF-8 payload. Every wait is bounded by
 * WaitInMilliseconds, so a silent host fails a test instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace WebRecorder.ChromeExtensionHost.Tests
{
    /// <summary>
    /// Drives the built host as the browser does (frames on its standard input and output) and as
    /// the desktop application does (a client on the named pipe). The host kills other copies of
    /// itself at start, so these tests share one class and run one at a time.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Bounds every connect, read and exit wait; at 15 seconds it is well above the nine-second
        /// upper limit of the timeout test.
        /// </summary>
        private const int WaitInMilliseconds = 15000;

        [Fact]
        public void RelaysEachClientsMessageToTheExtensionAndItsReplyBack()
        {
            using (var host = new Host())
            {
                // The first message checks that the length counts bytes, not characters: its 7
                // characters encode to 10 UTF-8 bytes (é takes 2, ✓ takes 3). The second message
                // checks that a new client is served after the first is closed.
                foreach (var message in new[] { "héllo ✓", "second client" })
                {
                    using (var client = Send(message))
                    {
                        var payload = Encoding.UTF8.GetBytes(message);
                        // The expected header comes from BitConverter, so it is in the byte order
                        // of the machine running the test.
                        Assert.Equal(BitConverter.GetBytes(payload.Length), host.ReadBytes(4));
                        Assert.Equal(payload, host.ReadBytes(payload.Length));

                        host.WriteFrame("{\"reply\":\"ü " + message + "\"}");
                        // The ü in the reply checks that UTF-8 survives the way back from the
                        // extension to the client.
                        Assert.Equal("{\"reply\":\"ü " + message + "\"}", Receive(client));
                    }
                }
            }
        }

        [Fact]
        public void AnEmptyMessageGetsAnErrorAndIsNotForwarded()
        {
            using (var host = new Host())
            {
                using (var client = Send(string.Empty))
                {
                    Assert.Equal("ERROR (ChromeExtensionCommunicator): Empty message sent by the server.", Receive(client));
                }
                // Had the empty message been forwarded, ReadFrame would first return an empty
                // frame and this assertion would fail.
                using (var client = Send("next"))
                {
                    Assert.Equal("next", host.ReadFrame());
                }
            }
        }

        [Fact]
        public void ASilentExtensionGetsTheClientATimeoutErrorAfterSevenSeconds()
        {
            using (var host = new Host())
            using (var client = Send("anyone there?"))
            {
                // Reading the frame before starting the stopwatch means only the wait for the
                // host's own timeout is measured.
                Assert.Equal("anyone there?", host.ReadFrame());
                var watch = Stopwatch.StartNew();

                Assert.Equal("ERROR (ChromeExtensionCommunicator): Response timeout, No response from chrome extension.", Receive(client));
                // The range leaves slack on both sides of seven seconds for start-up and
                // scheduling.
                Assert.InRange(watch.ElapsedMilliseconds, 6500, 9000);
            }
        }

        [Fact]
        public void ANegativeFrameLengthGetsTheClientAnErrorAndReadingGoesOn()
        {
            using (var host = new Host())
            {
                var watch = Stopwatch.StartNew();
                using (var client = Send("first"))
                {
                    Assert.Equal("first", host.ReadFrame());
                    // A length of -1 with no payload after it.
                    host.WriteBytes(BitConverter.GetBytes(-1));
                    Assert.StartsWith("Exception occured while trying to read message from chrome extension.", Receive(client));
                }

                // The reply comes after the first message's timeout would have run out, so a
                // timeout left running by the error would reach this client instead.
                Thread.Sleep(3000);
                using (var client = Send("second"))
                {
                    Assert.Equal("second", host.ReadFrame());
                    // Tops the elapsed time up to 7.5 seconds since the first send. For example,
                    // after 4000 ms it sleeps 3500, and a negative remainder is clamped to no
                    // sleep.
                    Thread.Sleep(Math.Max(0, 7500 - (int)watch.ElapsedMilliseconds));
                    host.WriteFrame("ok");
                    Assert.Equal("ok", Receive(client));
                }
            }
        }

        [Fact]
        public void ClosingStandardInputEndsTheHostWithExitCodeZero()
        {
            using (var host = new Host())
            {
                // Closing the pipe gives the host end-of-stream on its standard input.
                host.Process.StandardInput.Close();

                Assert.True(host.Process.WaitForExit(WaitInMilliseconds));
                Assert.Equal(0, host.Process.ExitCode);
            }
        }

        [Fact]
        public void StartingASecondHostEndsTheFirst()
        {
            using (var first = new Host())
            {
                // Once its pipe takes a client, the first host is past its own start-up kill.
                Send("ready").Dispose();
                // The second host's start-up kill should end the first, while the second keeps
                // running.
                using (var second = new Host())
                {
                    Assert.True(first.Process.WaitForExit(WaitInMilliseconds));
                    Assert.False(second.Process.HasExited);
                }
            }
        }

        /// <summary>
        /// Connects a client to the host's pipe, as the application does, and sends one message.
        /// </summary>
        private static NamedPipeClientStream Send(string message)
        {
            // The pipe name carries the user name, so it has to match the name the host builds for
            // the same user.
            var client = new NamedPipeClientStream(".", "requestChromeEventPipe" + Environment.UserName, PipeDirection.InOut);
            client.Connect(WaitInMilliseconds);
            client.ReadMode = PipeTransmissionMode.Message;
            var bytes = Encoding.UTF8.GetBytes(message);
            // A single Write is a single message on the pipe.
            client.Write(bytes, 0, bytes.Length);
            return client;
        }

        /// <summary>
        /// Reads one whole message from the pipe.
        /// </summary>
        private static string Receive(NamedPipeClientStream client)
        {
            // The blocking read runs on a task so that its wait can be bounded below.
            var reading = Task.Run(() =>
            {
                var message = new MemoryStream();
                var buffer = new byte[4096];
                do
                {
                    // Each Read returns at most 4096 bytes of the current message.
                    // IsMessageComplete stays false while bytes remain, so a longer message spans
                    // several passes of the loop.
                    message.Write(buffer, 0, client.Read(buffer, 0, buffer.Length));
                } while (!client.IsMessageComplete);
                return Encoding.UTF8.GetString(message.ToArray());
            });
            Assert.True(reading.Wait(WaitInMilliseconds), "No message from the host in time.");
            return reading.Result;
        }

        /// <summary>
        /// The host executable started as the browser starts it, ended when disposed.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public Host()
            {
                // The host executable sits in the test output directory and is named without an
                // extension.
                var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ChromeExtensionHost"))
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                Process = Process.Start(start);
            }

            public Process Process { get; }

            public byte[] ReadBytes(int count)
            {
                var bytes = new byte[count];
                // ReadExactlyAsync fills all count bytes or throws at end of stream, and running
                // it as a task lets the wait time out.
                var reading = Process.StandardOutput.BaseStream.ReadExactlyAsync(bytes).AsTask();
                Assert.True(reading.Wait(WaitInMilliseconds), "No frame from the host in time.");
                return bytes;
            }

            public string ReadFrame()
            {
                // The first 4 bytes give the payload length, and the payload is read with it.
                return Encoding.UTF8.GetString(ReadBytes(BitConverter.ToInt32(ReadBytes(4), 0)));
            }

            public void WriteBytes(byte[] bytes)
            {
                Process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                // Flushing hands the bytes to the host at once instead of leaving them in a
                // buffer.
                Process.StandardInput.BaseStream.Flush();
            }

            public void WriteFrame(string message)
            {
                var payload = Encoding.UTF8.GetBytes(message);
                WriteBytes(BitConverter.GetBytes(payload.Length));
                WriteBytes(payload);
            }

            public void Dispose()
            {
                // The exit-code and second-host tests leave their hosts already exited, so only a
                // running process is killed.
                if (!Process.HasExited)
                {
                    Process.Kill();
                    // Waiting ensures the process is gone before the next test starts its own
                    // host.
                    Process.WaitForExit();
                }
                Process.Dispose();
            }
        }
    }
}
