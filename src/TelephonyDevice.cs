using System;

namespace QuaroDex
{
    /// <summary>
    /// A headset: turns the first byte of each input report into button events. Bit 0 is the hook
    /// switch (1 = off hook), bit 1 mute (1 = muted), bit 2 flash.
    /// </summary>
    internal class TelephonyDevice : IDisposable
    {
        public enum ButtonId
        {
            HookSwitch,
            Mute,
            Flash
        }

        private readonly UsbHidDevice.UsbHidDevice hidDevice;
        private byte lastBits;

        public event EventHandler<DeviceActionEventArgs> ButtonInput;

        public TelephonyDevice(UsbHidDevice.UsbHidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            hidDevice.InputReportReceived += OnInputReport;
        }

        public string Name => hidDevice.DeviceInfo.Name;

        /// <summary>
        /// Hook switch and mute report their new state when their bit changes; flash reports only
        /// when its bit goes from 0 to 1, with no value.
        /// </summary>
        private void OnInputReport(byte[] report)
        {
            var bits = report[0];
            var changed = bits ^ lastBits;
            lastBits = bits;

            if ((changed & 1) != 0) RaiseButtonInput(ButtonId.HookSwitch, (bits & 1) != 0);
            if ((changed & 2) != 0) RaiseButtonInput(ButtonId.Mute, (bits & 2) != 0);
            if ((changed & bits & 4) != 0) RaiseButtonInput(ButtonId.Flash, null);
        }

        private void RaiseButtonInput(ButtonId button, bool? value)
        {
            ButtonInput?.Invoke(this, new DeviceActionEventArgs { Button = button, Value = value, DeviceName = Name });
        }

        public void Dispose()
        {
            hidDevice.InputReportReceived -= OnInputReport;
            hidDevice.Dispose();
        }
    }
}
