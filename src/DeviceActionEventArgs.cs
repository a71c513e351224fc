/*
 * Carries one button event from a device, with ToString for log lines and a semicolon-separated
 * command string for sending on.
 */
using System;

namespace QuaroDex
{
    internal class DeviceActionEventArgs : EventArgs
    {
        public TelephonyDevice.ButtonId Button { get; set; }

        public bool? Value { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// A null Value leaves an empty field between the semicolons.
        /// </summary>
        public string DeviceActionCommandString()
        {
            return $"DeviceAction;{Button};{Value};{DeviceName}";
        }

        public override string ToString()
        {
            return $"DeviceAction: Button pressed: {Button} Value: {Value} on Device: {DeviceName}";
        }
    }
}
