using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DfuLib
{
    /// <summary>
    /// A USB device in DFU mode, reached through the dfu-util program found on PATH.
    /// </summary>
    public class DfuDevice
    {
        private const string DfuUtil = "dfu-util";

        private DfuDevice(ushort vendor, ushort product, string path)
        {
            Vendor = vendor;
            Product = product;
            Path = path;
        }

        public ushort Vendor { get; }
        public ushort Product { get; }
        public string Path { get; }

        public event EventHandler<UploadProgressEventArgs> UploadProgress;

        /// <summary>
        /// Lists the DFU devices with the given IDs; dfu-util prints one line per alternate
        /// setting, so a device is taken once per USB path.
        /// </summary>
        public static DfuDevice[] GetDevices(ushort vendor, ushort product)
        {
            var output = new List<string>();
            using (var util = new UtilProcess(DfuUtil, "-l", Directory.GetCurrentDirectory()))
                util.Run(output, new List<string>());

            var devs = new List<DfuDevice>();
            foreach (var line in output)
            {
                // Found DFU: [046a:01a2] ver=0100, devnum=5, cfg=1, intf=0, path="1-1", alt=0, ...
                var m = Regex.Match(line, @"^Found DFU: \[([0-9a-fA-F]{4}):([0-9a-fA-F]{4})\].*\bpath=""([^""]*)""");
                if (!m.Success)
                    continue;

                var dev = new DfuDevice(ushort.Parse(m.Groups[1].Value, NumberStyles.HexNumber),
                    ushort.Parse(m.Groups[2].Value, NumberStyles.HexNumber), m.Groups[3].Value);
                if (dev.Vendor == vendor && dev.Product == product && !devs.Any(d => d.Path == dev.Path))
                    devs.Add(dev);
            }

            return devs.ToArray();
        }

        public bool Matches(DfuFile file) => file.Suffix.Matches(Vendor, Product);

        /// <summary>
        /// Downloads the file to the device; true when dfu-util ends with exit code 0.
        /// </summary>
        public async Task<bool> UploadAsync(DfuFile file)
        {
#if SIMULATE
            await Task.Yield();
            Simulate.SimulateAction.Run(string.Format("Upload {0} to DFU device {1:x4}:{2:x4} at {3}", file.Path, Vendor, Product, Path), "DFU upload");
            return true;
#else
            using (var util = new UtilProcess(DfuUtil, string.Format("-d {0:x4}:{1:x4} -a 0 -D \"{2}\"", Vendor, Product, file.Path), Directory.GetCurrentDirectory()))
            {
                util.OutputReceived += (sender, e) => OnProgressLine(e.Data);
                util.ErrorReceived += (sender, e) => OnProgressLine(e.Data);

                return await util.RunAsync() && util.ExitCode == 0;
            }
#endif
        }

        /// <summary>
        /// Progress lines look like "Download    [=====     ]  45%     12345 bytes".
        /// </summary>
        private void OnProgressLine(string line)
        {
            var m = Regex.Match(line, @"^Download\s*\[[ =]*\]\s*(\d+)%");
            if (m.Success)
                UploadProgress?.Invoke(this, new UploadProgressEventArgs(line.Trim(), int.Parse(m.Groups[1].Value)));
        }
    }

    public class UploadProgressEventArgs : EventArgs
    {
        public UploadProgressEventArgs(string message, int progress)
        {
            Message = message;
            Progress = progress;
        }

        public string Message { get; }

        /// <summary>
        /// Percent done, 0 to 100.
        /// </summary>
        public int Progress { get; }
    }
}
