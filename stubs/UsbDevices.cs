// Stand-in for the headset maker's USB libraries, which can't be had: a folder stands for the USB
// bus. It is the folder that USB_DEVICES_DIR names, else "usb" in the working directory. Each file
// in it is one plugged-in headset named by its serial number; its first line is
// "<product id in hex> <name>", each further line one input report as hex bytes ("01" or "01 00").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;

namespace UsbDeviceInfo
{
    public class UsbHidDeviceInfo
    {
        public string SerialNumber { get; set; }

        public string Name { get; set; }

        public int ProductId { get; set; }
    }
}

namespace UsbDeviceScannerInterface
{
    public interface IUsbDeviceScanner
    {
        event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceAdded;

        event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceRemoved;

        IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices { get; }

        void Start();
    }
}

namespace UsbDeviceScanner
{
    /// <summary>
    /// Start reads the folder once; after that a file that appears raises the added event and one
    /// that is gone the removed event, looked for a few times a second.
    /// </summary>
    public class UsbDeviceScanner : IUsbDeviceScanner, IDisposable
    {
        internal const int PollMilliseconds = 200;
        private readonly Dictionary<string, UsbHidDeviceInfo> attached = new Dictionary<string, UsbHidDeviceInfo>();
        private Timer timer;

        public event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceAdded;

        public event Action<UsbHidDeviceInfo> FenlarioUsbHidDeviceRemoved;

        internal static string BusFolder => Environment.GetEnvironmentVariable("USB_DEVICES_DIR") ?? "usb";

        public IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices
        {
            get { lock (attached) return attached.Values.ToList(); }
        }

        public void Start()
        {
            Scan(false);
            timer = new Timer(_ => Scan(true), null, PollMilliseconds, PollMilliseconds);
        }

        private void Scan(bool raiseEvents)
        {
            lock (attached)
            {
                var files = Directory.Exists(BusFolder) ? Directory.GetFiles(BusFolder) : new string[0];
                foreach (var file in files.Where(f => !attached.ContainsKey(f)))
                {
                    UsbHidDeviceInfo info;
                    try
                    {
                        var header = File.ReadLines(file).First().Split(new[] { ' ' }, 2);
                        info = new UsbHidDeviceInfo { SerialNumber = Path.GetFileName(file), Name = header[1].Trim(), ProductId = Convert.ToInt32(header[0], 16) };
                    }
                    catch (Exception)
                    {
                        // A file whose first line is not (yet) readable is taken on a later look.
                        continue;
                    }
                    attached.Add(file, info);
                    if (raiseEvents) FenlarioUsbHidDeviceAdded?.Invoke(info);
                }

                foreach (var file in attached.Keys.Except(files).ToList())
                {
                    var info = attached[file];
                    attached.Remove(file);
                    FenlarioUsbHidDeviceRemoved?.Invoke(info);
                }
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
        }
    }
}

namespace UsbHidDevice
{
    /// <summary>
    /// Reads its device's file a few times a second and raises InputReportReceived once for each
    /// report line added since it was opened.
    /// </summary>
    public class UsbHidDevice : IDisposable
    {
        private readonly string file;
        private readonly Timer timer;
        private int reportsRead;

        public UsbHidDevice(UsbHidDeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            file = Path.Combine(UsbDeviceScanner.UsbDeviceScanner.BusFolder, deviceInfo.SerialNumber);
            reportsRead = ReadReports().Count;
            timer = new Timer(_ => Poll(), null, UsbDeviceScanner.UsbDeviceScanner.PollMilliseconds, UsbDeviceScanner.UsbDeviceScanner.PollMilliseconds);
        }

        public event Action<byte[]> InputReportReceived;

        public UsbHidDeviceInfo DeviceInfo { get; }

        private List<string> ReadReports()
        {
            return File.ReadLines(file).Skip(1).Where(line => line.Trim().Length > 0).ToList();
        }

        private void Poll()
        {
            lock (timer)
            {
                try
                {
                    foreach (var line in ReadReports().Skip(reportsRead))
                    {
                        reportsRead++;
                        InputReportReceived?.Invoke(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray());
                    }
                }
                catch (Exception)
                {
                    // Unplugged or being written: read again on the next look. A line that is not hex is skipped.
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
