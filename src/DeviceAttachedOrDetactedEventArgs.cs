/*
 * Holds one headset attach or detach with the device count, and formats it either as
 * semicolon-separated text for the client or as a readable log line.
 */
using System;

namespace QuaroDex
{
    internal class DeviceAttachedOrDetactedEventArgs : EventArgs
    {
        public string DeviceName { get; set; }

        public bool Attached { get; set; }

        public int NoOfDevices { get; set; }

        /// <summary>
        /// Semicolon-separated text sent to the client.
        /// </summary>
        public string DeviceAttachedOrDetactedString()
        {
            // A bool prints as True or False, so detaching the last headset gives
            // "DeviceAttachedOrDetacted;Name;False;0".
            return $"DeviceAttachedOrDetacted;{DeviceName};{Attached};{NoOfDevices}";
        }

        public override string ToString()
        {
            return $"DeviceAttachedOrDetacted: Device: {DeviceName} Attached: {Attached} No. of devices: {NoOfDevices}";
        }
    }
}
