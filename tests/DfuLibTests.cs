/*
 * Tests of the DfuLib layer: finding devices in DFU mode by vendor and product id, uploading a
 * file with progress events, locating the data before a DFU suffix, checking the suffix CRC, the
 * suffix factory's fallback and id matching. Tests that need devices build them in a DeviceFolder,
 * which is disposed at the end of each test. AddDevice returns the device's folder, where an
 * upload leaves its file as download.dfu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DfuLib;
using Xunit;

namespace SbFwUpdate.Tests
{
    public class DfuLibTests
    {
        [Fact]
        public void GetDevicesListsTheDevicesInDfuMode()
        {
            using (var folder = new DeviceFolder())
            {
                // A device added with only a card is not in DFU mode, so GetDevices must not list
                // it even though it is the only device.
                folder.AddDevice("1-2", card: true);
                Assert.Empty(DfuDevice.GetDevices(0x046a, 0x01a2));

                folder.AddDevice("1-1", dfu: true);
                // The listed device's Path is the name given to AddDevice.
                Assert.Equal("1-1", DfuDevice.GetDevices(0x046a, 0x01a2).Single().Path);
                // A product id one higher finds nothing, so the product id is part of the match,
                // not only the vendor.
                Assert.Empty(DfuDevice.GetDevices(0x046a, 0x01a3));

                // with no dfu-util on PATH, the failed start itself is thrown
                var path = Environment.GetEnvironmentVariable("PATH");
                // PATH is restored in finally so that later tests still find the tool even when
                // the assertion fails.
                Environment.SetEnvironmentVariable("PATH", folder.Root);
                try { Assert.Throws<Win32Exception>(() => DfuDevice.GetDevices(0x046a, 0x01a2)); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        [Fact]
        public async Task UploadLeavesTheFileOnTheDeviceAndReportsProgress()
        {
            using (var folder = new DeviceFolder())
            {
                var dev = folder.AddDevice("1-1", dfu: true);
                var file = new DfuFile(folder.MakeDfuFile("Firmware"));
                var device = DfuDevice.GetDevices(0x046a, 0x01a2).Single();
                var progress = new List<int>();
                // The handler is attached before the upload starts, so every reported value is
                // collected in order.
                device.UploadProgress += (sender, e) => progress.Add(e.Progress);

                Assert.True(device.Matches(file));
                Assert.True(await device.UploadAsync(file));
                // A byte-for-byte match shows the whole file, suffix included, reaches the device.
                Assert.Equal(File.ReadAllBytes(file.Path), File.ReadAllBytes(Path.Combine(dev, "download.dfu")));
                Assert.Equal(100, progress.Last());

                // dfu-util ends with an error when the device is gone
                Directory.Delete(dev, true);
                // A failed upload is reported by returning false rather than by throwing.
                Assert.False(await device.UploadAsync(file));
            }
        }

        [Fact]
        public void DataLengthEndsBeforeAValidSuffix()
        {
            var withSuffix = new MemoryStream();
            // The stream holds 100 data bytes followed by a suffix; GetDataLength must stop at the
            // suffix and give 100.
            new DfuSuffix().Write(new BinaryWriter(withSuffix), new byte[100]);
            Assert.Equal(100, DfuFile.GetDataLength(new BinaryReader(withSuffix)));

            // 100 zero bytes carry no valid suffix, so the whole length counts as data and the
            // result is again 100.
            Assert.Equal(100, DfuFile.GetDataLength(new BinaryReader(new MemoryStream(new byte[100]))));
        }

        [Fact]
        public void CrcCoversDataAndSuffix()
        {
            // GetTempFileName creates an empty file, which the finally block deletes.
            var path = Path.GetTempFileName();
            try
            {
                new DfuSuffix { Vendor = 0x046a }.Write(path, new byte[] { 1, 2, 3 });
                Assert.True(DfuSuffix.Factory.Read(path).ValidateCrc(path));

                var bytes = File.ReadAllBytes(path);
                // Flipping one bit of the first data byte must break the CRC, proving the data
                // bytes are covered.
                bytes[0] ^= 1;
                File.WriteAllBytes(path, bytes);
                Assert.False(DfuSuffix.Factory.Read(path).ValidateCrc(path));

                bytes[0] ^= 1;
                // The data byte is restored first, so only this suffix byte differs and the
                // failure shows suffix fields are covered too.
                bytes[bytes.Length - 12] ^= 1;  // the vendor
                File.WriteAllBytes(path, bytes);
                Assert.False(DfuSuffix.Factory.Read(path).ValidateCrc(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FactoryFallsBackOnlyWithRecurseBaseClasses()
        {
            var tooShort = new byte[10];
            // With the default factory a 10-byte array makes CreateSuffix throw.
            Assert.ThrowsAny<Exception>(() => new DfuSuffix.Factory().CreateSuffix(tooShort));
            // The same input with RecurseBaseClasses set gives null instead of an exception.
            Assert.Null(new DfuSuffix.Factory { RecurseBaseClasses = true }.CreateSuffix(tooShort));
            // IsType checks the exact type, so a full serialized default suffix comes back as
            // DfuSuffix itself.
            Assert.IsType<DfuSuffix>(new DfuSuffix.Factory().CreateSuffix(new DfuSuffix().ToArray()));
        }

        [Fact]
        public void MatchesTakes0xffffAsAnyId()
        {
            // A default suffix sets no ids and matches any pair.
            Assert.True(new DfuSuffix().Matches(0x1234, 0x5678));
            Assert.True(new DfuSuffix { Vendor = 0x046a }.Matches(0x046a, 0x5678));
            // Once the vendor is set, a different vendor fails even though the product is still a
            // wildcard.
            Assert.False(new DfuSuffix { Vendor = 0x046a }.Matches(0x1234, 0x01a2));
            Assert.True(new DfuSuffix { Vendor = 0x046a, Product = 0x01a2 }.Matches(0x046a, 0x01a2));
            // With both ids set, a product off by one is rejected.
            Assert.False(new DfuSuffix { Vendor = 0x046a, Product = 0x01a2 }.Matches(0x046a, 0x01a3));
        }
    }
}
