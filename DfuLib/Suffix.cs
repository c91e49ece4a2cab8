/*
 * Models the DFU file suffix, the trailer at the end of a firmware file: it parses and serializes
 * the suffix, computes its CRC-32 and writes payload plus suffix to a stream or file. Init and
 * ToArray walk one shared position backwards from the last byte through the CRC, the length byte,
 * the signature, the version numbers and IDs, the ReadData/WriteData subclass hooks, and then the
 * additional bytes. The CRC covers the payload and every suffix byte except its own four, so
 * fields must be final before AdjustCrc or Write. The nested Factory finds the suffix through its
 * length byte.
 */
using System;
using System.Globalization;
using System.IO;

namespace DfuLib
{
    public class Suffix
    {
        #region Fields

        protected const int BlockSize = 64 * 1024;  // [high-speed USB devices: max block size (according to STM spec), 64 KiB]
        private const int SuffixLength = 16;        //  Length of the DFU Suffix (without optional bytes attached)
        private const int CrcLength = 4;            //  Length of the DFU Crc (on the very end of the suffix)
        private const int LengthPos = -(CrcLength + 1);  // Position of the suffix length entry (right before the DFU Crc)
        private const string SignatureTag = "DFU";
        /// <summary>
        /// Null means no additional bytes; the getter then returns an empty array.
        /// </summary>
        private byte[] _additionalBytes;

        #endregion

        #region Properties

        /// <summary>
        /// Size of the whole suffix as stored in its one length byte; only Init and AdjustLength
        /// change it.
        /// </summary>
        public int Length { get; private set; } = SuffixLength;
        /// <summary>
        /// Expected Length: the 16 fixed bytes plus the additional bytes; a subclass that writes
        /// extra fields must add their size here.
        /// </summary>
        protected virtual int DataLength => SuffixLength + AdditionalLength;

        public string Signature { get; set; } = SignatureTag;
        public string DFU { get; set; } = "1.0";

        public ushort Vendor { get; set; } = 0xffff;
        public ushort Product { get; set; } = 0xffff;
        /// <summary>
        /// Empty or unparsable text is written as 0xffff, and 0xffff reads back as empty.
        /// </summary>
        public string Device { get; set; } = string.Empty;

        public int AdditionalLength => AdditionalBytes?.Length ?? 0;
        public uint CRC { get; private set; }
        public byte[] AdditionalBytes
        {
            // Returns the stored array itself when one is set, so Init can fill it in place.
            get => _additionalBytes ?? new byte[0];
            set
            {
                _additionalBytes = value;
                AdjustLength();
            }
        }

        #endregion

        #region Validate Suffix

        public virtual bool IsValid() => ValidateDfu() && ValidateSignature() && ValidateLength();
        public int GetDataLength() => DataLength;
        public virtual bool ValidateLength() => Length >= SuffixLength && Length == DataLength;
        public void AdjustLength() => Length = DataLength;

        public bool ValidateSignature() => Signature == SignatureTag;
        public bool ValidateDfu()
        {
            try
            {
                // GetReleaseNumber gives 0 for missing or malformed text, so "1" or "x.y" fails
                // the check instead of throwing; "1.1a" gives 0x011a.
                var dfu = GetReleaseNumber(DFU);
                if (dfu == 0x0100 || dfu == 0x011a) return true;
            }   // valid dfu version(s), currently 1.0 and 1.1a
            catch (Exception) { }

            return false;
        }

        #region CRC Methods

        /// <summary>
        /// Table-driven CRC-32 with the reflected polynomial 0xedb88320 and start value 0xffffffff;
        /// no final inversion is applied, so CRC is the raw register.
        /// </summary>
        private class CRC32
        {
            #region Members

            private const uint Polynomial = 0xedb88320;
            private static uint[] _crc_table;   // CRC Table
            public uint CRC { get; private set; } = 0xffffffff; // CRC Value

            /// <summary>
            /// Builds the 256-entry table on first use and shares it across instances.
            /// </summary>
            static uint GetTable(uint index)
            {
                if (_crc_table == null)
                {
                    _crc_table = new uint[256];
                    for (uint entry = 0; entry < 256; entry++)
                    {
                        uint res = entry;
                        for (int bit = 8; bit > 0; bit--)
                            res = ((res & 1) == 1) ? (res >> 1) ^ Polynomial : (res >> 1);
                        _crc_table[entry] = res;
                    }
                }

                return _crc_table[index & 0xff];
            }
            
            #endregion

            #region Add Data

            /// <summary>
            /// Empty ranges and a start past the end add nothing; a negative or too long length is
            /// clipped to the rest, e.g. 10 bytes with start 4 and length 20 adds bytes 4 to 9.
            /// </summary>
            public void Add(byte[] data, int length = -1, int start = 0)
            {
                if (start >= data.Length || length == 0)
                    return;
                if (length < 0 || data.Length < start + length)
                    length = data.Length - start;
                
                for (var pos = start; pos < start + length; pos++)
                    AddByte(data[pos]);
            }

            /// <summary>
            /// Same range rules as the array overload, but reads in BlockSize chunks instead of
            /// loading the file whole.
            /// </summary>
            internal void Add(BinaryReader reader, long length = -1, long start = 0)
            {   // Add data block directly from file stream (for large files)
                if (start >= reader.BaseStream.Length || length == 0)
                    return;
                if (length < 0 || reader.BaseStream.Length < start + length)
                    length = reader.BaseStream.Length - start;

                reader.BaseStream.Seek(start, SeekOrigin.Begin);
                while (length > 0)
                {
                    int len = length >= BlockSize ? BlockSize : (int)length;
                    var block = reader.ReadBytes(len);
                    if (block.Length != len)
                        throw new Exception("Failed to read file data.");

                    for (var pos = 0; pos < block.Length; pos++)
                        AddByte(block[pos]);

                    length -= len;
                }   // while (length > 0)
            }

            /// <summary>
            /// The low byte of CRC XOR the input picks a table entry, which is XORed with the
            /// register shifted right by 8.
            /// </summary>
            private void AddByte(byte add) => CRC = GetTable(CRC ^ add) ^ ((CRC >> 8) & 0x00FFFFFF);    // Adds current byte to the CRC-32

            #endregion

            #region ToString

            public override string ToString() => $"0x{CRC:x8}";

            #endregion
        }

        /// <summary>
        /// Payload first, then the suffix minus its last four bytes, where the stored CRC sits;
        /// null data means the suffix alone.
        /// </summary>
        private static uint CalculateCrc(byte[] suffix, byte[] data)
        {
            var crc = new CRC32();

            // Add file plus suffix bytes, always excluding crc in suffix
            if (data != null && data.Length > 0)
                crc.Add(data, -1, 0);
            crc.Add(suffix, suffix.Length - CrcLength, 0);

            return crc.CRC;
        }

        private static uint CalculateCrc(byte[] suffix, string path, long start = 0, long length = -1)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var crc = CalculateCrc(suffix, reader, start, length);
                reader.Close();
                return crc;
            }
        }

        private static uint CalculateCrc(byte[] suffix, BinaryReader reader, long start = 0, long length = -1)
        {
            var crc = new CRC32();

            if (start < 0) start = 0;
            // The payload range is capped at the length DfuFile.GetDataLength reports for this
            // stream, then clipped the same way as in CRC32.Add.
            var len = DfuFile.GetDataLength(reader);
            if (start < len && length != 0)
            {
                if (length < 0 || len < start + length)
                    length = len - start;

                crc.Add(reader, length, start);
            }

            // Add suffix bytes, always excluding crc
            crc.Add(suffix, suffix.Length - CrcLength, 0);

            return crc.CRC;
        }

        /// <summary>
        /// Each overload serializes with ToArray, which throws if Length is invalid, and compares
        /// the result with the CRC last read or set.
        /// </summary>
        public bool ValidateCrc(byte[] data = null) => CalculateCrc(ToArray(), data) == CRC;
        public bool ValidateCrc(string path, long start = 0, long length = -1) => CalculateCrc(ToArray(), path, start, length) == CRC;
        internal bool ValidateCrc(BinaryReader reader, long start = 0, long length = -1) => CalculateCrc(ToArray(), reader, start, length) == CRC;

        #endregion

        #endregion

        #region Adjust Suffix

        /// <summary>
        /// Stores the CRC for the current fields and payload; any later field change invalidates it
        /// again.
        /// </summary>
        public void AdjustCrc(byte[] data = null) => CRC = CalculateCrc(ToArray(), data);
        public void AdjustCrc(string path, long start = 0, long length = -1) => CRC = CalculateCrc(ToArray(), path, start, length);
        internal void AdjustCrc(BinaryReader reader, long start = 0, long length = -1) => CRC = CalculateCrc(ToArray(), reader, start, length);

        #endregion

        #region Matches Suffix

        /// <summary>
        /// Vendor 0xffff matches any device without checking Product; otherwise vendor must be
        /// equal and Product must be 0xffff or equal, e.g. Vendor 0x1234 with Product 0xffff
        /// matches every product of vendor 0x1234.
        /// </summary>
        public bool Matches(ushort vendor, ushort product) => Vendor == 0xffff || (Vendor == vendor && (Product == 0xffff || Product == product));

        #endregion

        #region Write Suffix

        public void Write(string path, byte[] data = null)
        {
            using (var writer = new BinaryWriter(File.OpenWrite(path)))
            {
                Write(writer, data, 0);
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// data names a source file whose start/length range is written before the suffix; a null
        /// or empty name writes only the suffix.
        /// </summary>
        public void Write(string path, string data, long start = 0, long length = -1)
        {
            using (var writer = new BinaryWriter(File.OpenWrite(path)))
            using (var reader = string.IsNullOrEmpty(data) ? null : new BinaryReader(File.OpenRead(data)))
            {
                Write(writer, reader, start, length);

                reader?.Close();
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Writes and checksums data[start..start+length), clipped like CRC32.Add, then appends the
        /// suffix and its CRC.
        /// </summary>
        internal void Write(BinaryWriter writer, byte[] data = null, int start = 0, int length = -1)
        {
            var crc = new CRC32();
            
            // Prepare and completely rewrite file
            writer.BaseStream.Seek(0, SeekOrigin.Begin);

            if (data != null && data.Length > 0)
            {
                if (start < 0) start = 0;
                if (start < data.Length && length != 0)
                {
                    if (length < 0 || data.Length < start + length)
                        length = data.Length - start;

                    crc.Add(data, length, start);
                    writer.Write(data, start, length);
                }
            }

            // WriteSuffix drops the stale CRC bytes from ToArray and appends the CRC computed over
            // payload and suffix.
            WriteSuffix(ToArray(), writer, crc);
            writer.Flush();
            // File.OpenWrite does not truncate, so this cuts off any leftover bytes of a longer
            // earlier file.
            writer.BaseStream.SetLength(writer.BaseStream.Position);
            // Keeps CRC equal to the value just written, so ValidateCrc with the same payload
            // succeeds.
            CRC = crc.CRC;
        }

        internal void Write(BinaryWriter writer, BinaryReader reader, long start = 0, long length = -1)
        {
            var crc = new CRC32();

            // Prepare and completely rewrite file
            writer.BaseStream.Seek(0, SeekOrigin.Begin);

            if (reader != null && reader.BaseStream?.Length > 0)
            {
                if (start < 0) start = 0;
                if (start < reader.BaseStream.Length && length != 0)
                {
                    if (length < 0 || reader.BaseStream.Length < start + length)
                        length = reader.BaseStream.Length - start;

                    reader.BaseStream.Seek(start, SeekOrigin.Begin);
                    while (length > 0)
                    {
                        int len = length >= BlockSize ? BlockSize : (int)length;
                        var block = reader.ReadBytes(len);
                        if (block.Length != len)
                            throw new Exception("Failed to read file data.");

                        crc.Add(block);
                        writer.Write(block, 0, block.Length);
                        length -= len;
                    }   // while (length > 0)
                }
            }

            WriteSuffix(ToArray(), writer, crc);
            writer.Flush();
            writer.BaseStream.SetLength(writer.BaseStream.Position);
            CRC = crc.CRC;
        }

        /// <summary>
        /// The finished CRC goes little-endian into the last four bytes of the stream.
        /// </summary>
        private static void WriteSuffix(byte[] suffix, BinaryWriter writer, CRC32 crc)
        {
            // Add and write suffix without crc, which is automatically added when writing stream
            crc.Add(suffix, suffix.Length - CrcLength, 0);
            writer.Write(suffix, 0, suffix.Length - CrcLength);

            // Write crc at the very end of a file
            var buffer = new byte[CrcLength];
            var pos = buffer.Length;
            WriteData(crc.CRC, buffer, ref pos);
            writer.Write(buffer, 0, buffer.Length);
        }

        #endregion

        #region Byte Stream

        /// <summary>
        /// Parses a buffer whose last byte ends the suffix; any bytes before the last Length bytes
        /// are ignored. Throws ArgumentException when the buffer is shorter than 16 bytes or the
        /// length byte is below 16 or larger than the buffer.
        /// </summary>
        protected void Init(byte[] buffer)
        {
            var pos = buffer != null ? buffer.Length : 0;
            if (pos < SuffixLength)
                throw new ArgumentException(string.Format("DFU suffix buffer is too short ({0} instead of {1} or more bytes).", pos, SuffixLength));

            CRC = ReadUInt32Data(buffer, ref pos);
            Length = buffer[--pos];
            if (Length < SuffixLength)
                throw new ArgumentException(string.Format("DFU file suffix has wrong length ({0} instead of {1} or more bytes).", Length, SuffixLength));
            if (Length > buffer.Length)
                throw new ArgumentException(string.Format("DFU file suffix length does not match suffix buffer ({0} instead of up to {1} bytes).", Length, buffer.Length));

            // The signature is stored backwards, so reading from the end restores it in forward
            // order.
            Signature = ReadCharacterData(buffer, ref pos, SignatureTag.Length);
            DFU = ReadBcdVersionData(buffer, ref pos, false);
            Vendor = ReadUInt16Data(buffer, ref pos);
            Product = ReadUInt16Data(buffer, ref pos);
            Device = ReadBcdVersionData(buffer, ref pos, true);
            // Subclass fields sit between Device and the additional bytes; the hook must lower pos
            // by exactly the bytes it consumes.
            ReadData(buffer, ref pos);

            // buffer.Length - pos bytes have been consumed so far, and the rest of Length is
            // additional bytes, e.g. Length 20 with 16 consumed leaves 4.
            var cnt = Length - (buffer.Length - pos);   // Additional Length
            AdditionalBytes = new byte[cnt];
            for (var i = 0; i < cnt; i++)
                AdditionalBytes[i] = buffer[--pos];
        }

        /// <summary>
        /// Mirror of Init that fills exactly Length bytes from the end, so Init(ToArray()) restores
        /// the fields; it throws unless Length equals DataLength.
        /// </summary>
        public byte[] ToArray()
        {
            if (!ValidateLength())
                throw new Exception("DFU suffix length is invalid.");

            var buffer = new byte[Length];
            var pos = buffer.Length;

            WriteData(CRC, buffer, ref pos); // Crc starts at end, actual length gets adjusted after other data is written
            buffer[--pos] = (byte)(Length & 0xff);
            WriteData(Signature, buffer, ref pos, SignatureTag.Length);
            WriteData(GetReleaseNumber(DFU), buffer, ref pos);
            WriteData(Vendor, buffer, ref pos);
            WriteData(Product, buffer, ref pos);
            // An empty or malformed Device becomes 0xffff; DFU has no such default and becomes 0.
            WriteData(GetReleaseNumber(Device, 0xffff), buffer, ref pos);
            WriteData(buffer, ref pos);

            for (var i = 0; i < AdditionalLength; i++)
                buffer[--pos] = AdditionalBytes[i];

            return buffer;
        }

        /// <summary>
        /// Empty hooks; a subclass must step pos by the same count in both and add that count to
        /// DataLength.
        /// </summary>
        protected virtual void ReadData(byte[] buffer, ref int pos) { }
        protected virtual void WriteData(byte[] buffer, ref int pos) { }

        /// <summary>
        /// Reads the four bytes below pos as little-endian and lowers pos by four, e.g. 78 56 34 12
        /// give 0x12345678.
        /// </summary>
        protected static uint ReadUInt32Data(byte[] buffer, ref int pos)
        {
            var start = pos - 4;
            uint val = buffer[--pos];
            while (pos > start)
                val = (val << 8) | buffer[--pos];

            return val;
        }

        protected static void WriteData(uint val, byte[] buffer, ref int pos)
        {
            var end = pos;
            pos = pos - 4;
            for (var i = pos; i < end; i++)
            {
                buffer[i] = (byte)(val & 0xff);
                val >>= 8;
            }
        }
             
        protected static ushort ReadUInt16Data(byte[] buffer, ref int pos)
        {
            var start = pos - 2;
            ushort val = buffer[--pos];
            while (pos > start)
                val = (ushort)((val << 8) | buffer[--pos]);

            return val;
        }

        protected static void WriteData(ushort val, byte[] buffer, ref int pos)
        {
            var end = pos;
            pos = pos - 2;
            for (var i = pos; i < end; i++)
            {
                buffer[i] = (byte)(val & 0xff);
                val >>= 8;
            }
        }

        protected static string ReadCharacterData(byte[] buffer, ref int pos, int length)
        {
            var text = new char[length];
            for (var n = 0; n < length; n++)
                text[n] = (char)buffer[--pos];

            return string.Concat(text);
        }

        /// <summary>
        /// Pads with zero bytes when val is shorter or null, drops characters beyond length, and
        /// keeps only the low byte of each char.
        /// </summary>
        protected static void WriteData(string val, byte[] buffer, ref int pos, int length)
        {
            for (var i = 0; i < length; i++)
                buffer[--pos] = val?.Length > i ? (byte)val[i] : (byte)0;
        }

        /// <summary>
        /// Formats the high and low byte as unpadded lowercase hex, e.g. 0x01 and 0x1a give "1.1a",
        /// and 0x01 and 0x00 give "1.0".
        /// </summary>
        protected static string ReadBcdVersionData(byte[] buffer, ref int pos, bool genericAsEmpty)
        {
            var high = buffer[--pos];
            var low = buffer[--pos];

            // Return empty string if both values are 0xff and genericAsEmpty flag is set
            if (genericAsEmpty && high == 0xff && low == 0xff)
                return string.Empty;

            return $"{high:x}.{low:x}";
        }

        /// <summary>
        /// Parses the first two dot-separated parts as hex bytes; blank text, a single part or a
        /// part above ff yields defaultVal.
        /// </summary>
        protected static ushort GetReleaseNumber(string release, ushort defaultVal = 0)
        {
            if (string.IsNullOrWhiteSpace(release)) return defaultVal;
            var vals = release.Split('.');
            if (vals.Length < 2) return defaultVal;
            try { return (ushort)((byte.Parse(vals[0], NumberStyles.AllowHexSpecifier) << 8) | byte.Parse(vals[1], NumberStyles.AllowHexSpecifier)); }
            catch (Exception) { return defaultVal; }
        }

        #endregion

        #region Factory

        public class Factory
        {
            /// <summary>
            /// When set, a failed parse falls back to the base factory instead of throwing; at this
            /// level that returns null.
            /// </summary>
            public bool RecurseBaseClasses { get; set; }

            protected static byte[] ReadDataBlock(BinaryReader reader)
            {
                try
                {
                    // The length byte sits just before the four CRC bytes, so seeking back that
                    // many bytes from the end reads the whole suffix including its CRC. A stream
                    // too short to seek raises IOException, which is reported as the failure
                    // below.
                    reader.BaseStream.Seek(LengthPos, SeekOrigin.End);
                    byte length = reader.ReadByte();
                    reader.BaseStream.Seek(-length, SeekOrigin.End);
                    var buffer = reader.ReadBytes(length);
                    if (buffer.Length == length) return buffer;
                }
                catch (IOException) { }

                throw new Exception("Failed to read DFU file suffix.");
            }

            protected static T Read<T>(string path) where T : Suffix, new()
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    var suffix = Read<T>(reader);
                    reader.Close();
                    return suffix;
                }
            }

            protected static T Read<T>(BinaryReader reader) where T : Suffix, new() => Create<T>(ReadDataBlock(reader));
            protected static T Create<T>(byte[] buffer) where T : Suffix, new()
            {
                var suffix = new T();
                suffix.Init(buffer);
                return suffix;
            }

            public Suffix ReadSuffix(string path)
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    var suffix = ReadSuffix(reader);
                    reader.Close();
                    return suffix;
                }
            }

            /// <summary>
            /// CreateSuffix is virtual, so a derived factory tries its own type first.
            /// </summary>
            internal Suffix ReadSuffix(BinaryReader reader) => CreateSuffix(ReadDataBlock(reader));

            public virtual Suffix CreateSuffix(byte[] buffer)
            {
                try { return Create<Suffix>(buffer); }
                catch (Exception) { if (!RecurseBaseClasses) throw; }

                return null;
            }
        }

        #endregion
    }
}
