using System;
using System.Linq;
using System.Text;
using PCSC;

namespace SecureBoardDfu
{
    /// <summary>
    /// The keyboard's card reader in normal mode. The versions and the DFU mode are asked for
    /// with escape commands, which the reader only takes while a card is inserted.
    /// </summary>
    public class PcscDevice
    {
        // SCARD_CTL_CODE(3500), the reader escape; the first byte sent selects the request
        private static readonly IntPtr EscapeControlCode = new IntPtr(0x42000000 + 3500);
        private const byte CmdGetFirmwareVersion = 0x01;
        private const byte CmdGetBootloaderVersion = 0x02;
        private const byte CmdSetDfuMode = 0x10;

        private PcscDevice(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public SecureBoardVersion FirmwareVersion { get; private set; }
        public SecureBoardVersion BootloaderVersion { get; private set; }

        /// <summary>
        /// The readers whose name contains readerName.
        /// </summary>
        public static PcscDevice[] GetDevices(string readerName)
        {
            using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                return context.GetReaders().Where(name => name.Contains(readerName)).Select(name => new PcscDevice(name)).ToArray();
        }

        public bool IsCardInserted()
        {
            try
            {
                using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                using (context.ConnectReader(Name, SCardShareMode.Shared, SCardProtocol.Any))
                    return true;
            }
            catch (PCSCException ex) when (ex.SCardError == SCardError.NoSmartcard)
            {
                return false;
            }
        }

        public SecureBoardVersion GetFwVersion() => new SecureBoardVersion(Escape(CmdGetFirmwareVersion));
        public SecureBoardVersion GetBootloaderVersion() => new SecureBoardVersion(Escape(CmdGetBootloaderVersion));

        public void GetVersions()
        {
            FirmwareVersion = GetFwVersion();
            BootloaderVersion = GetBootloaderVersion();
        }

        /// <summary>
        /// The device leaves for DFU mode: the reader disappears and a DFU device enumerates.
        /// </summary>
        public void SetDfuMode() => Escape(CmdSetDfuMode);

        public override string ToString() => Name;

        private string Escape(byte command)
        {
            using (var context = ContextFactory.Instance.Establish(SCardScope.System))
            using (var reader = context.ConnectReader(Name, SCardShareMode.Shared, SCardProtocol.Any))
            {
                var answer = new byte[256];
                var length = reader.Control(EscapeControlCode, new[] { command }, answer);
                return Encoding.ASCII.GetString(answer, 0, length);
            }
        }
    }
}
