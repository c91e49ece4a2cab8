using System;
using System.IO;
using System.Text;
using DfuLib;
using Xunit;

// The tests share USB_DEVICES_DIR and PATH, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SbFwUpdate.Tests
{
    /// <summary>
    /// A device folder (see README) in a new temporary directory, named by USB_DEVICES_DIR, with
    /// the dfu-util stand-in first on PATH.
    /// </summary>
    sealed class DeviceFolder : IDisposable
    {
        public DeviceFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", Root);

            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }

        public string Root { get; }

        /// <summary>
        /// A keyboard: in normal mode with a reader (and a card), or in DFU mode.
        /// </summary>
        public string AddDevice(string name, bool card = false, bool dfu = false)
        {
            var dev = Path.Combine(Root, name);
            Directory.CreateDirectory(dev);
            File.WriteAllText(Path.Combine(dev, "idVendor"), "046a\n");
            File.WriteAllText(Path.Combine(dev, "idProduct"), "01a2\n");
            File.WriteAllText(Path.Combine(dev, "devnum"), "1\n");
            File.WriteAllText(Path.Combine(dev, "firmware"), "1.2\n");
            File.WriteAllText(Path.Combine(dev, dfu ? "dfu" : "reader"), dfu ? string.Empty : "EVNOZA Keyboard " + name + "\n");
            if (card)
                File.WriteAllText(Path.Combine(dev, "card"), string.Empty);
            return dev;
        }

        /// <summary>
        /// A DFU file for the keyboard, version 1.3: a DfuSe image whose target has the given
        /// name, or plain data when the name is null.
        /// </summary>
        public string MakeDfuFile(string targetName, string device = "1.3")
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            if (targetName != null)
            {
                writer.Write(Encoding.ASCII.GetBytes("DfuSe\x01\0\0\0\0\x01Target\0\x01\0\0\0"));
                writer.Write(Encoding.ASCII.GetBytes(targetName.PadRight(255, '\0')));
                writer.Write(new byte[8]);
            }
            writer.Write(Encoding.ASCII.GetBytes("image data"));

            var path = Path.Combine(Root, (targetName ?? "plain") + ".dfu");
            new DfuSuffix { Vendor = 0x046a, Product = 0x01a2, Device = device }.Write(path, data.ToArray());
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
