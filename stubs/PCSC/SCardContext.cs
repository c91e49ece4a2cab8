// Stand-in for the pcsc-sharp library and the PC/SC service (see README): a context lists the
// readers of the device folder and connects to one while its card is in.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PCSC
{
    public enum SCardScope { System }
    public enum SCardShareMode { Shared }
    public enum SCardProtocol { Any }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public SCardContext Establish(SCardScope scope)
        {
            DeviceFolder.GetDevices();
            return new SCardContext();
        }
    }

    public class SCardContext : IDisposable
    {
        public string[] GetReaders() => DeviceFolder.GetDevices().Select(dev => DeviceFolder.Read(dev, "reader")).Where(name => name != null).ToArray();

        public CardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            var dev = DeviceFolder.FindReader(readerName) ?? throw new PCSCException(SCardError.UnknownReader);
            if (!File.Exists(Path.Combine(dev, "card")))
                throw new PCSCException(SCardError.NoSmartcard);

            return new CardReader(dev);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The keyboard's reader. Escape requests (first byte sent): 0x01 firmware version,
    /// 0x02 bootloader version, 0x10 enter DFU mode.
    /// </summary>
    public class CardReader : IDisposable
    {
        private readonly string _dev;

        internal CardReader(string dev)
        {
            _dev = dev;
        }

        public int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer)
        {
            string answer;
            switch (sendBuffer[0])
            {
            case 0x01:
                answer = DeviceFolder.Read(_dev, "firmware");
                break;
            case 0x02:
                answer = DeviceFolder.Read(_dev, "bootloader");
                break;
            case 0x10:
                // Re-enumerates as a DFU device, as the real keyboard does
                File.Delete(Path.Combine(_dev, "reader"));
                File.WriteAllText(Path.Combine(_dev, "dfu"), string.Empty);
                File.WriteAllText(Path.Combine(_dev, "devnum"), (int.Parse(DeviceFolder.Read(_dev, "devnum") ?? "0") + 1) + "\n");
                answer = string.Empty;
                break;
            default:
                throw new PCSCException(SCardError.InvalidParameter);
            }

            var bytes = Encoding.ASCII.GetBytes(answer ?? string.Empty);
            bytes.CopyTo(receiveBuffer, 0);
            return bytes.Length;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The device folder: USB_DEVICES_DIR, else /sys/bus/usb/devices. Without it, the service
    /// counts as not running.
    /// </summary>
    internal static class DeviceFolder
    {
        public static string[] GetDevices()
        {
            var root = Environment.GetEnvironmentVariable("USB_DEVICES_DIR") ?? "/sys/bus/usb/devices";
            try { return Directory.GetDirectories(root).OrderBy(dev => dev, StringComparer.Ordinal).ToArray(); }
            catch (DirectoryNotFoundException) { throw new PCSCException(SCardError.NoService); }
        }

        public static string FindReader(string readerName) => GetDevices().FirstOrDefault(dev => Read(dev, "reader") == readerName);

        public static string Read(string dev, string file)
        {
            try { return File.ReadAllText(Path.Combine(dev, file)).Trim(); }
            catch (IOException) { return null; }
        }
    }
}
