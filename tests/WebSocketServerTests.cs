/*
 * Tests the WebSocket server on the configured port. It checks that a port already in use reaches
 * the critical action given to the constructor, that Dispose ends the accept loop, and that one
 * client closing does not stop the next client from being read. The constructor sets the static
 * log writer, so calls to Logger never meet a null writer.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Xunit;

namespace QuaroDex.Tests
{
    public class WebSocketServerTests
    {
        public WebSocketServerTests()
        {
            Logger.SetLogWriter(new LogWriterFactory().Create(), false);
        }

        [Fact]
        public void APortAlreadyTakenReachesTheCriticalAction()
        {
            // Holding the port on loopback first means the server cannot take it.
            var taken = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["portNumber"]));
            taken.Start();
            Exception critical = null;
            // The check on critical happens as soon as the constructor and Dispose return, so the
            // exception must have been reported by then.
            new WebSocketServer(exception => critical = exception).Dispose();
            taken.Stop();
            Assert.IsType<SocketException>(critical);
        }

        [Fact]
        public void TheAcceptLoopEndsOnceTheServerIsDisposed()
        {
            var log = new CountingListener();
            Trace.Listeners.Add(log);
            new WebSocketServer(exception => { }).Dispose();
            // The trace lines are counted in two 300 ms windows after Dispose. No new line in the
            // second window is taken to mean the loop has ended.
            Thread.Sleep(300);
            var linesAfterDispose = log.Lines;
            Thread.Sleep(300);
            Trace.Listeners.Remove(log);
            Assert.Equal(linesAfterDispose, log.Lines);
        }

        [Fact]
        public async Task AClientThatClosesRaisesNoMessageAndTheNextClientIsRead()
        {
            var messages = new BlockingCollection<string>();
            using (var server = new WebSocketServer(exception => { }))
            {
                server.StringReceived += (sender, e) => messages.Add(e.String);
                foreach (var text in new[] { "first", "second" })
                {
                    using (var client = await ServiceTests.Connect())
                    {
                        await client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
                        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                }
                // Waits at most 10 seconds for two messages and expects them in send order, with
                // no message raised for either close.
                Assert.Equal(new[] { "first", "second" }, messages.GetConsumingEnumerable(new CancellationTokenSource(10000).Token).Take(2));
            }
        }

        private class CountingListener : TraceListener
        {
            /// <summary>
            /// This is a field so that Interlocked can increment it from whichever thread writes
            /// the trace line.
            /// </summary>
            public int Lines;

            /// <summary>
            /// Only WriteLine is counted, because Logger writes each entry with Trace.WriteLine.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                Interlocked.Increment(ref Lines);
            }
        }
    }
}
