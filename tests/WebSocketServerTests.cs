using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
            var taken = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["portNumber"]));
            taken.Start();
            Exception critical = null;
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
            Thread.Sleep(300);
            var linesAfterDispose = log.Lines;
            Thread.Sleep(300);
            Trace.Listeners.Remove(log);
            Assert.Equal(linesAfterDispose, log.Lines);
        }

        private class CountingListener : TraceListener
        {
            public int Lines;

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
