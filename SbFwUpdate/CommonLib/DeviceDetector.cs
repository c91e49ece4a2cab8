/*
 * Polls the USB device directory on a background thread and compares each snapshot with the one
 * before it. Monitor takes the first snapshot before the thread starts, so devices already present
 * raise no Attached event. On each pass the Detached events come first, then the Attached events,
 * and then the new snapshot replaces the old one. The events fire on the polling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CommonLib
{
    /// <summary>
    /// Watches the USB device list (USB_DEVICES_DIR, else /sys/bus/usb/devices) on its own
    /// thread. A device that re-enumerates (its devnum changed) is detached, then attached.
    /// </summary>
    public class DeviceDetector : IDisposable
    {
        private const int PollInterval = 100;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public event EventHandler<MonitorDeviceEventArgs> Attached;
        public event EventHandler<MonitorDeviceEventArgs> Detached;

        public static DeviceDetector Monitor()
        {
            var detector = new DeviceDetector();
            var known = GetDevices();

            new Thread(() =>
            {
                // WaitOne returns true once the token is cancelled, which ends the loop; otherwise
                // the loop waits 100 ms and polls again.
                while (!detector._cancel.Token.WaitHandle.WaitOne(PollInterval))
                {
                    var now = GetDevices();
                    // A device whose devnum went from 5 to 6 raises Detached here and Attached
                    // below, both under the same name.
                    foreach (var dev in known)
                        if (!now.TryGetValue(dev.Key, out var devnum) || devnum != dev.Value)
                            detector.Detached?.Invoke(detector, new MonitorDeviceEventArgs(dev.Key));
                    foreach (var dev in now)
                        if (!known.TryGetValue(dev.Key, out var devnum) || devnum != dev.Value)
                            detector.Attached?.Invoke(detector, new MonitorDeviceEventArgs(dev.Key));
                    known = now;
                }
            }) { IsBackground = true }.Start();

            return detector;
        }

        public void Cancel() => _cancel.Cancel();

        public void Dispose() => _cancel.Cancel();

        /// <summary>
        /// Device name (\\?\USB#VID_046A&amp;PID_01A2#1-1) to its devnum.
        /// </summary>
        private static Dictionary<string, string> GetDevices()
        {
            var devices = new Dictionary<string, string>();
            var root = Environment.GetEnvironmentVariable("USB_DEVICES_DIR") ?? "/sys/bus/usb/devices";
            string[] folders;
            // A missing root gives an empty snapshot, so every known device is reported detached.
            try { folders = Directory.GetDirectories(root); }
            catch (DirectoryNotFoundException) { return devices; }

            foreach (var dev in folders)
            {
                var vendor = Read(dev, "idVendor");
                var product = Read(dev, "idProduct");
                // Folders without both ID files are skipped. The key uses the upper-case IDs and
                // the folder name, and the devnum is null when it cannot be read.
                if (vendor != null && product != null)
                    devices[string.Format(@"\\?\USB#VID_{0}&PID_{1}#{2}", vendor.ToUpperInvariant(), product.ToUpperInvariant(), Path.GetFileName(dev))] = Read(dev, "devnum");
            }

            return devices;
        }

        private static string Read(string dev, string file)
        {
            // A missing or unreadable file gives null; FileNotFoundException is an IOException.
            try { return File.ReadAllText(Path.Combine(dev, file)).Trim(); }
            catch (IOException) { return null; }
        }
    }

    public class MonitorDeviceEventArgs : EventArgs
    {
        public MonitorDeviceEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
