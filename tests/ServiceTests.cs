/*
 * Tests the service end to end. Each test gets its own temporary USB folder and Service instance,
 * writes headset files into that folder, starts the service, and checks the exact text a WebSocket
 * client receives. The constructor sets the log writer and the folder variable before any test
 * starts the service, and Dispose stops the service and deletes the folder. Tests run one at a
 * time, since they share the port, the process environment variable and the static logger.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroDex.Tests
{
    /// <summary>
    /// Runs Service as the program does, on the tests' own port, with a USB folder of the test's own,
    /// and talks to it through a real WebSocket client.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly string usb = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly Service service = new Service();

        public ServiceTests()
        {
            // Passing false lets each new test instance set the writer again; with true, the
            // second test would throw.
            Logger.SetLogWriter(new LogWriterFactory().Create(), false);
            // This must be set before Start, because the scanner reads the variable on every look
            // and each device reads it when it is created.
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", usb);
        }

        public void Dispose()
        {
            service.Stop();
            Directory.Delete(usb, true);
        }

        [Fact]
        public async Task GetDevicesWithNoHeadsetAnswersNoneAlsoToAClientThatConnectsAgain()
        {
            service.Start();
            for (var i = 0; i < 2; i++)
            {
                using (var client = await Connect())
                {
                    // With no headset, the expected reply uses None, False and a count of 0, and
                    // the second pass expects the same reply for a client that connects again.
                    Assert.Equal("DeviceAttachedOrDetacted;None;False;0", await Request(client));
                }
            }
        }

        [Fact]
        public async Task GetDevicesListsEachPluggedInHeadset()
        {
            Plug("SN1", "2301 Agent headset");
            Plug("SN2", "2324 Supervisor headset");
            service.Start();
            using (var client = await Connect())
            {
                // One request is expected to bring one message per headset, each with the count 2.
                // Sorting the lines keeps the test independent of their order.
                var lines = new[] { await Request(client), await Receive(client) };
                Assert.Equal(new[] { "DeviceAttachedOrDetacted;Agent headset;True;2", "DeviceAttachedOrDetacted;Supervisor headset;True;2" }, lines.OrderBy(line => line));
            }
        }

        [Fact]
        public async Task PluggingAndUnpluggingAreSentAndAnUnsupportedHeadsetIsIgnored()
        {
            service.Start();
            using (var client = await Connect())
            {
                await Request(client);
                // Product id 9999 is expected to be ignored, so the first message that arrives
                // must be the Agent headset with a count of 1.
                Plug("SN9", "9999 Other headset");
                Plug("SN1", "2301 Agent headset");
                Assert.Equal("DeviceAttachedOrDetacted;Agent headset;True;1", await Receive(client));
                // Deleting the file unplugs the headset. The scanner's next look raises the
                // removed event, and the count is expected to drop to 0.
                File.Delete(Path.Combine(usb, "SN1"));
                Assert.Equal("DeviceAttachedOrDetacted;Agent headset;False;0", await Receive(client));
            }
        }

        [Fact]
        public async Task ReportsSendTheButtonsWhoseBitsChanged()
        {
            Plug("SN1", "2301 Agent headset");
            service.Start();
            using (var client = await Connect())
            {
                await Request(client);
                // The reports are traced bit by bit. 01 sets the hook switch (True). The repeated
                // 01 changes no bit and sends nothing. 00 clears it (False). 04 sets the flash
                // bit, which carries no value, so its field is empty.
                File.AppendAllText(Path.Combine(usb, "SN1"), "01\n01\n00\n04\n");
                Assert.Equal("DeviceAction;HookSwitch;True;Agent headset", await Receive(client));
                Assert.Equal("DeviceAction;HookSwitch;False;Agent headset", await Receive(client));
                Assert.Equal("DeviceAction;Flash;;Agent headset", await Receive(client));
            }
        }

        private void Plug(string serialNumber, string header)
        {
            // The file holds only the header, so the device starts with no reports. The trailing
            // newline makes appended reports start on their own line.
            File.WriteAllText(Path.Combine(usb, serialNumber), header + "\n");
        }

        internal static async Task<ClientWebSocket> Connect()
        {
            var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{ConfigurationManager.AppSettings["portNumber"]}/"), CancellationToken.None);
            return client;
        }

        private static async Task<string> Request(ClientWebSocket client)
        {
            await client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("GetDevices")), WebSocketMessageType.Text, true, CancellationToken.None);
            return await Receive(client);
        }

        private static async Task<string> Receive(ClientWebSocket client)
        {
            var buffer = new byte[1024];
            var length = 0;
            WebSocketReceiveResult result;
            // Each read appends after the bytes already received and times out after 10 seconds,
            // so a missing message fails the test instead of hanging it.
            do
            {
                // The server may send a message in more than one frame.
                result = await client.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), new CancellationTokenSource(10000).Token);
                length += result.Count;
            }
            while (!result.EndOfMessage);
            // Only the received length is decoded, not the whole 1024-byte buffer.
            return Encoding.UTF8.GetString(buffer, 0, length);
        }
    }
}
