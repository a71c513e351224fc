/*
 * Tracks USB HID telephony devices whose product ID is in an allow list, keyed by serial number,
 * and relays their button input and attach or detach changes as events. The constructor subscribes
 * to the scanner's add and remove callbacks, starts it, then stores the devices already attached.
 * Every dictionary change happens under one lock, because callbacks may run while that initial
 * scan is being stored. Each tracked device's ButtonInput is forwarded as DeviceAction, while
 * adds, removes and GetConnectedDevices queries raise DeviceAttachedOrDetacted. Dispose releases
 * every tracked device, then the scanner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;

namespace QuaroDex
{
    internal class DeviceService : IDisposable
    {
        private IUsbDeviceScanner deviceScanner;
        /// <summary>
        /// Guards connectedUsbDevices across the constructor, the scanner callbacks,
        /// GetConnectedDevices and Dispose.
        /// </summary>
        private readonly object eventLockObject;

        /// <summary>
        /// Called when construction fails so the caller can signal a critical error; the exception
        /// is logged first and not rethrown.
        /// </summary>
        private readonly Action<Exception> criticalAction;
        /// <summary>
        /// Keyed by serial number, so two devices reporting the same serial are tracked as one.
        /// </summary>
        private Dictionary<string, TelephonyDevice> connectedUsbDevices = new Dictionary<string, TelephonyDevice>();

        /// <summary>
        /// Product IDs accepted by ContainsValidPid; devices with any other ID are ignored on scan,
        /// add and remove.
        /// </summary>
        private readonly List<int> validPids = new List<int>
        {
            0x2301,
            0x2302,
            0x2303,
            0x2304,
            0x2319,
            0x2321,
            0x2322,
            0x2323,
            0x2324
        };
        public event EventHandler<DeviceActionEventArgs> DeviceAction;
        public event EventHandler<DeviceAttachedOrDetactedEventArgs> DeviceAttachedOrDetacted;

        public DeviceService(Action<Exception> criticalAction)
        {
            this.criticalAction = criticalAction;
            eventLockObject = new object();
            try
            {
                deviceScanner = new UsbDeviceScanner.UsbDeviceScanner();
                // Handlers are attached before Start, so add notifications raised once scanning
                // begins reach the add handler; the initial loop below then skips any serial that
                // handler already stored.
                deviceScanner.FenlarioUsbHidDeviceAdded += OnFenlarioHidDeviceAdded;
                deviceScanner.FenlarioUsbHidDeviceRemoved += OnFenlarioHidDeviceRemoved;
                deviceScanner.Start();

                // Where is lazy, so the filter runs inside the lock below as the loop enumerates.
                var details = deviceScanner.AttachedFenlarioHidDevices.Where(ContainsValidPid);
                lock (eventLockObject)
                {
                    foreach (var deviceInfo in details)
                    {
                        // A serial that the add callback tracks already is skipped.
                        if (connectedUsbDevices.ContainsKey(deviceInfo.SerialNumber)) continue;

                        // Unlike the add callback, no attached event is raised for these initial
                        // devices; clients learn of them through GetConnectedDevices.
                        connectedUsbDevices.Add(deviceInfo.SerialNumber, new TelephonyDevice(new UsbHidDevice.UsbHidDevice(deviceInfo)));
                        Logger.Write($"Attached Device :{deviceInfo.Name} : serie no. {deviceInfo.SerialNumber}");

                        connectedUsbDevices[deviceInfo.SerialNumber].ButtonInput += DeviceService_ButtonInput;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Write(new LogEntry
                {
                    Message = $"DeviceService Error: {exception.Message}{Environment.NewLine}{exception.StackTrace}",
                    Severity = TraceEventType.Critical
                });
                criticalAction.Invoke(exception);
            }
        }

        /// <summary>
        /// Raises one attached event per tracked device, or a single event named "None" with
        /// Attached false when none are tracked; with two devices, two events each carry
        /// NoOfDevices 2. The events are raised inside the lock, so handlers run while it is held.
        /// </summary>
        public void GetConnectedDevices()
        {
            lock (eventLockObject)
            {
                if (connectedUsbDevices.Count == 0)
                {
                    NoDevicesChanged("None", false);
                    return;
                }
                foreach (var keyValuePair in connectedUsbDevices)
                {
                    NoDevicesChanged(keyValuePair.Value.Name, true);
                }
            }
        }

        private void DeviceService_ButtonInput(object sender, DeviceActionEventArgs e)
        {
            DeviceAction?.Invoke(this, e);
        }

        /// <summary>
        /// NoOfDevices is read when the event is raised, so after a removal it already counts the
        /// remaining devices: removing one of three reports 2.
        /// </summary>
        private void NoDevicesChanged(string deviceName, bool attached)
        {
            DeviceAttachedOrDetacted?.Invoke(this, new DeviceAttachedOrDetactedEventArgs
            {
                DeviceName = deviceName,
                Attached = attached,
                NoOfDevices = connectedUsbDevices.Count
            });
        }

        private void OnFenlarioHidDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            if (!ContainsValidPid(deviceInfo)) return;

            lock (eventLockObject)
            {
                if (!connectedUsbDevices.ContainsKey(deviceInfo.SerialNumber)) return;

                // Unsubscribing before removal stops the dropped device from raising further
                // DeviceAction events through this service.
                connectedUsbDevices[deviceInfo.SerialNumber].ButtonInput -= DeviceService_ButtonInput;
                connectedUsbDevices.Remove(deviceInfo.SerialNumber);
            }
            // Logging and the event happen after the lock is released.
            Logger.Write($"Removed Device :{deviceInfo.Name} : serie no. {deviceInfo.SerialNumber}");
            NoDevicesChanged(deviceInfo.Name, false);
        }

        private void OnFenlarioHidDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            if (!ContainsValidPid(deviceInfo)) return;

            lock (eventLockObject)
            {
                // A repeated add for the same serial is ignored, keeping one TelephonyDevice per
                // serial.
                if (connectedUsbDevices.ContainsKey(deviceInfo.SerialNumber)) return;

                connectedUsbDevices.Add(deviceInfo.SerialNumber, new TelephonyDevice(new UsbHidDevice.UsbHidDevice(deviceInfo)));
                connectedUsbDevices[deviceInfo.SerialNumber].ButtonInput += DeviceService_ButtonInput;
            }
            Logger.Write($"Added Device :{deviceInfo.Name} : serie no. {deviceInfo.SerialNumber}");
            NoDevicesChanged(deviceInfo.Name, true);
        }

        private bool ContainsValidPid(UsbHidDeviceInfo deviceInfo)
        {
            return validPids.Contains(deviceInfo.ProductId);
        }

        /// <summary>
        /// Exceptions from disposal are logged and not rethrown; on success both fields are left
        /// null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (eventLockObject)
                {
                    foreach (var keyValuePair in connectedUsbDevices )
                    {
                        keyValuePair.Value.Dispose();
                    }
                }
                ((IDisposable)deviceScanner).Dispose();
                deviceScanner = null;
                connectedUsbDevices = null;
            }
            catch (Exception exception)
            {
                Logger.Write($"Dispose: Got an exception: {exception.Message}");
            }
        }
    }
}
