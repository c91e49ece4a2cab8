using System;
using System.IO;

namespace DfuLib
{
    /// <summary>
    /// A file to be downloaded to a DFU device: its data followed by a DFU suffix.
    /// </summary>
    public class DfuFile
    {
        /// <summary>
        /// Throws when the file has no valid DFU suffix or its CRC does not match; a missing file
        /// gives FileNotFoundException.
        /// </summary>
        public DfuFile(string path)
        {
            Path = path;
            Suffix = DfuSuffix.Factory.Read(path);

            if (!Suffix.IsValid())
                throw new Exception("The DFU file suffix is invalid.");
            if (!Suffix.ValidateCrc(path))
                throw new Exception("The DFU file CRC does not match.");
        }

        public string Path { get; }
        public DfuSuffix Suffix { get; }

        /// <summary>
        /// The length of the data in front of a valid DFU suffix, or the whole length when the
        /// stream ends in none.
        /// </summary>
        public static long GetDataLength(BinaryReader reader)
        {
            var length = reader.BaseStream.Length;

            try
            {
                var suffix = DfuSuffix.Factory.Read(reader);
                if (suffix.IsValid())
                    return length - suffix.Length;
            }
            catch (Exception) { }

            return length;
        }
    }
}
