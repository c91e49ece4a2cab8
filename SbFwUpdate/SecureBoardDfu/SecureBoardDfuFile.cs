using System.IO;
using System.Text;
using DfuLib;

namespace SecureBoardDfu
{
    /// <summary>
    /// A firmware or bootloader DFU file for the keyboard; its type comes from the name of the
    /// first target of the DfuSe image, its version from the suffix's device field.
    /// </summary>
    public class SecureBoardDfuFile : DfuFile, CommonLib.IFile
    {
        public enum FileType { None, Firmware, Bootloader, Invalid }

        // DfuSe prefix: "DfuSe", version, image size (4), target count; then the target prefix:
        // "Target", alternate setting, named flag (4), name (255 bytes, zero padded)
        private const int PrefixLength = 11;
        private const int TargetNamePos = PrefixLength + 6 + 1 + 4;
        private const int TargetNameLength = 255;

        private SecureBoardDfuFile(string path) : base(path)
        {
            Type = ReadType(path);
        }

        /// <summary>
        /// Throws when the file is not a valid DFU file; FileNotFoundException when it is missing.
        /// </summary>
        public static SecureBoardDfuFile Load(string path) => new SecureBoardDfuFile(path);

        public FileType Type { get; }

        public SecureBoardVersion Version => string.IsNullOrEmpty(Suffix.Device) ? null : new SecureBoardVersion(Suffix.Device);

        private static FileType ReadType(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var head = reader.ReadBytes(TargetNamePos + TargetNameLength);
                if (head.Length < PrefixLength || Encoding.ASCII.GetString(head, 0, 5) != "DfuSe")
                    return FileType.None;
                if (head.Length < TargetNamePos + TargetNameLength || Encoding.ASCII.GetString(head, PrefixLength, 6) != "Target")
                    return FileType.Invalid;

                switch (Encoding.ASCII.GetString(head, TargetNamePos, TargetNameLength).Split('\0')[0])
                {
                case "Firmware":
                    return FileType.Firmware;
                case "Bootloader":
                    return FileType.Bootloader;
                default:
                    return FileType.Invalid;
                }
            }
        }
    }
}
