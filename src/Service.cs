/*
 * Wires a WebSocket server to the device service: incoming strings can request the device list,
 * and device attach, detach and button events are sent back as strings. Start creates the server
 * first and the device service second, subscribing to each only after it is built. A failure in
 * either logs, reports through Program.ShowError and stops further setup. Every handler catches
 * and logs its own exceptions, so a failed query or send does not propagate back to the event
 * source.
 */
using System;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace QuaroDex
{
    internal class Service : IService
    {
        private WebSocketServer webSocketServer;
        private DeviceService deviceService;

        public void Start()
        {
            Logger.Write("Service.Start()");

            // Passed to both components so a failure during their construction also reaches the
            // tray icon.
            Action<Exception> criticalAction = exception =>
            {
                Program.ShowError(exception);
            };

            try
            {
                webSocketServer = new WebSocketServer(criticalAction);
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"Got an exception when creating WebSocketServer service: {exception.Message}",
                    Severity = TraceEventType.Critical
                });
                criticalAction.Invoke(exception);
                // Returning here leaves deviceService null, so no device events are hooked up.
                return;
            }

            webSocketServer.StringReceived += OnStringReceived;

            try
            {
                deviceService = new DeviceService(criticalAction);
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"Got an exception when creating DeviceService service: {exception.Message}",
                    Severity = TraceEventType.Critical
                });
                criticalAction.Invoke(exception);
                return;
            }

            deviceService.DeviceAttachedOrDetacted += OnDeviceAttachedOrDetacted;
            deviceService.DeviceAction += OnDeviceAction;
        }

        /// <summary>
        /// Disposes the server before the device service; any exception is logged and ignored,
        /// skipping the steps after it.
        /// </summary>
        public void Stop()
        {
            Logger.Write("Service.Stop()");
            try
            {
                webSocketServer.Dispose();
                webSocketServer = null;
                deviceService.Dispose();
                deviceService = null;
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"Got an exception when stopping service. Ignoring: {exception.Message}",
                    Severity = TraceEventType.Error
                });
            }
        }

        private void OnStringReceived(object sender, StringReceivedEventArgs e)
        {
            Logger.Write($"Service.OnStringReceived: {e}");
            try
            {
                // Matches anywhere in the message, so any string containing GetDevices triggers
                // the query; the replies arrive through OnDeviceAttachedOrDetacted as one message
                // per device.
                if (e.String.Contains("GetDevices"))
                    deviceService.GetConnectedDevices();
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"Got an exception in OnStringReceived. Ignoring: {exception.Message}",
                    Severity = TraceEventType.Error
                });
            }
        }

        private void OnDeviceAttachedOrDetacted(object sender, DeviceAttachedOrDetactedEventArgs e)
        {
            Logger.Write($"Service.OnDeviceAttachedOrDetacted: {e}");
            try
            {
                webSocketServer.SendString(e.DeviceAttachedOrDetactedString());
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"Got an exception in OnDeviceAttachedOrDetacted. Ignoring: {exception.Message}",
                    Severity = TraceEventType.Error
                });
            }
        }

        private void OnDeviceAction(object sender, DeviceActionEventArgs e)
        {
            Logger.Write($"Service.OnDeviceAction: {e}");
            try
            {
                // Sends the semicolon-separated form rather than the ToString text written to the
                // log above.
                webSocketServer.SendString(e.DeviceActionCommandString());
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"Got an exception in OnDeviceAction. Ignoring: {exception.Message}",
                    Severity = TraceEventType.Error
                });
            }
        }
    }
}
