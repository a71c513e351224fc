namespace QuaroDex
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using vtortola.WebSockets;
    using vtortola.WebSockets.Rfc6455;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    #pragma warning disable SA1313
    /// <summary>
    /// Hosts a loopback-only WebSocket endpoint and serves one client at a time; a newly accepted
    /// connection replaces the field that SendString writes to.
    /// </summary>
    class WebSocketServer : IDisposable
    {
        public event EventHandler<StringReceivedEventArgs> StringReceived;

        private WebSocketListener webSocketListener;

        private WebSocket client;

        private Action<Exception> criticalAction;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebSocketServer"/> class.
        /// </summary>
        public WebSocketServer(Action<Exception> criticalAction)
        {
            this.criticalAction = criticalAction;

            try
            {
                var options = new WebSocketListenerOptions() { NegotiationQueueCapacity = 128, ParallelNegotiations = 16 };
                int portNumber = 1000;
                int parsedPort;
                // If portNumber is missing or not an integer, the listener keeps port 1000.
                if (int.TryParse(ConfigurationManager.AppSettings["portNumber"], out parsedPort))
                    portNumber = parsedPort;
                // The RFC 6455 factory must be registered before Start, or no handshake can be
                // negotiated.
                options.Standards.Add(new WebSocketFactoryRfc6455());
                var useSecureServer = false;
                // A missing or unparsable secureServer setting leaves this false, so the plain
                // connection is used.
                bool.TryParse(ConfigurationManager.AppSettings["secureServer"], out useSecureServer);

                if (useSecureServer)
                {
                    var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 cert = null;

                    foreach (var cert2 in store.Certificates)
                    {
                        // Only the certificate with this exact thumbprint in the LocalMachine Root
                        // store is used; if none matches, cert stays null.
                        if (cert2.Thumbprint == "D15011F4DCEE848FF2C98AEABF530548822F0B2A")
                        {
                            cert = cert2;
                        }
                    }

                    store.Close();
                    options.ConnectionExtensions.Add(new WebSocketSecureConnectionExtension(cert));
                }

                // Binding to IPAddress.Loopback means only processes on this machine can connect.
                this.webSocketListener = new WebSocketListener(new IPEndPoint(IPAddress.Loopback, portNumber), options);
                this.webSocketListener.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                // Start-up failures are logged and handed to the caller's critical action rather
                // than thrown out of the constructor, and no accept loop is started.
                Logger.Write(new LogEntry { Message = exception.Message, Severity = TraceEventType.Critical });
                this.criticalAction.Invoke(exception);
                return;
            }

            // Not awaited: the accept loop runs on its own, so the constructor returns at its
            // first await.
            this.ClientConnectAndReadStrings();
        }

        /// <summary>
        /// Sends a string to a connected client
        /// </summary>
        /// <param name="message">The string to send</param>
        public void SendString(string message)
        {
            // Sends only to the most recently accepted client; with none yet, the message is
            // logged and dropped.
            if (this.client != null)
            {
                Logger.Write($"Sending string to client: {message}");

                try
                {
                    this.client.WriteStringAsync(message).GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    Logger.Write(new LogEntry { Message = $"Send string: Got an exception: {exception.Message}", Severity = TraceEventType.Error });
                }
            }
            else
            {
                Logger.Write("Send string: No client connected, unable to send string");
            }
        }

        /// <summary>
        /// This method listens for clients to connect, then reads strings from a connected client
        /// </summary>
        async Task ClientConnectAndReadStrings()
        {
            // A default token is never cancelled, so these awaits end only by completion or
            // exception.
            CancellationToken cancellation = new CancellationToken();

            // Dispose clears the listener, which ends the loop.
            while (this.webSocketListener != null)
            {
                try
                {
                    this.client = await this.webSocketListener.AcceptWebSocketAsync(cancellation);
                }
                catch (Exception exception)
                {
                    Logger.Write(new LogEntry { Message = $"ClientConnectAndReadStrings: Got an exception when accepting a connection: {exception.Message}", Severity = TraceEventType.Error });
                }

                try
                {
                    // If accepting failed, client may be null or the previous connection, and the
                    // read loop's exception handler catches the outcome.
                    Logger.Write($"New client connected: {this.client.RemoteEndpoint.ToString()}");
                    while (true)
                    {
                        // A closed connection (null) or any read failure leaves the inner loop
                        // and returns to accepting.
                        string message = await this.client.ReadStringAsync(cancellation);
                        if (message == null)
                            break;
                        this.ReceiveString(message);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Write(new LogEntry { Message = $"ClientConnectAndReadStrings: Got an exception while waiting for messages: {exception.Message}", Severity = TraceEventType.Error });
                }

                this.client?.Dispose();
                cancellation = new CancellationToken();
            }
        }

        /// <summary>
        /// Handles incoming strings from a connected client.
        /// The handling is done via the event StringReceived with the specific string
        /// </summary>
        /// <param name="message">Message to process</param>
        void ReceiveString(string message)
        {
            Logger.Write($"String received: {message}");

            try
            {
                // Handler exceptions are caught and logged so one bad message does not drop the
                // connection.
                if (this.StringReceived != null)
                {
                    // Raise event StringReceived with the received message
                    this.StringReceived(this, new StringReceivedEventArgs { String = message });
                }
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry { Message = $"ReceiveString: Got an exception: {exception.Message}", Severity = TraceEventType.Error });
            }
        }

        /// <summary>
        /// Stop listening for client connections, and dispose
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.webSocketListener.StopAsync().GetAwaiter().GetResult();
                this.webSocketListener.Dispose();
                // Cleared so the listener is not reused; a second Dispose then fails and is
                // logged.
                this.webSocketListener = null;
                this.client?.Dispose();
            }
            catch (Exception exception)
            {
                Logger.Write($"Dispose: Got an exception: {exception.Message}");
            }

        }
    }
}
