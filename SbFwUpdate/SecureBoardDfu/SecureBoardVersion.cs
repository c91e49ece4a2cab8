namespace SecureBoardDfu
{
    /// <summary>
    /// A firmware or bootloader version as the device and the DFU file give it, e.g. "1.2".
    /// </summary>
    public class SecureBoardVersion
    {
        private readonly string _version;

        public SecureBoardVersion(string version)
        {
            _version = version;
        }

        public override string ToString() => _version;
    }
}
