/*
 * Tests the device-state check, DFU file loading, the reader's escape commands, the card monitor
 * and the device detector, each against a fresh temporary device folder. Events raised on monitor
 * threads are pushed into a blocking collection and taken one at a time with a timeout, so each
 * test asserts the order in which they were raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLib;
using PCSC;
using SecureBoardDfu;
using Xunit;
using State = SbFwUpdate.Update.DeviceState;

namespace SbFwUpdate.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Each row gives the counts of readers, readers with a card, and DFU-mode devices, and the
        /// state expected after the check, for example one carded reader plus one DFU device gives
        /// CanUpdate with Warning.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, (int)(State.NoDevice | State.Warning))]
        [InlineData(1, 0, 0, (int)(State.NeedCard))]
        [InlineData(1, 1, 0, (int)(State.NeedDfu))]
        [InlineData(2, 1, 0, (int)(State.MustSelect))]
        [InlineData(1, 1, 1, (int)(State.CanUpdate | State.Warning))]
        [InlineData(0, 0, 2, (int)(State.Error))]
        public void CheckDevicesTellsTheDeviceState(int readers, int cards, int dfus, int expected)
        {
            using (var folder = new DeviceFolder())
            {
                // Cards go to the first cards readers only: with 2 readers and 1 card, 1-0 gets a
                // card and 1-1 does not, which must give MustSelect.
                for (var i = 0; i < readers; i++)
                    folder.AddDevice("1-" + i, card: i < cards);
                for (var i = 0; i < dfus; i++)
                    folder.AddDevice("2-" + i, dfu: true);

                // Only the last raised state is compared, since the check may raise earlier ones
                // on the way.
                Assert.Equal((State)expected, CheckDevices().Last());
            }
        }

        [Fact]
        public void CheckDevicesReportsAStoppedSmartCardService()
        {
            // USB_DEVICES_DIR names a folder that is gone
            new DeviceFolder().Dispose();

            Assert.Equal(State.Error, CheckDevices().Single());
        }

        /// <summary>
        /// Collects every state that DeviceChanged raises during one CheckDevices call made for a
        /// firmware update.
        /// </summary>
        private static List<State> CheckDevices()
        {
            var states = new List<State>();
            var update = new Update { TaskAction = UpdateTask.UpdateFirmware };
            update.DeviceChanged += (sender, e) => states.Add(e.State);
            update.CheckDevices();
            return states;
        }

        [Theory]
        [InlineData("Firmware", SecureBoardDfuFile.FileType.Firmware)]
        [InlineData("Bootloader", SecureBoardDfuFile.FileType.Bootloader)]
        [InlineData("Other", SecureBoardDfuFile.FileType.Invalid)]
        [InlineData(null, SecureBoardDfuFile.FileType.None)]
        public void DfuFileTypeComesFromTheTargetName(string targetName, SecureBoardDfuFile.FileType expected)
        {
            using (var folder = new DeviceFolder())
            {
                // A null target name writes plain data with no DfuSe prefix, which ReadType
                // reports as None; the suffix still carries version 1.3 in every row.
                var file = SecureBoardDfuFile.Load(folder.MakeDfuFile(targetName));
                Assert.Equal(expected, file.Type);
                Assert.Equal("1.3", file.Version.ToString());
            }
        }

        [Fact]
        public void DfuFileLoadRefusesDamagedAndMissingFiles()
        {
            using (var folder = new DeviceFolder())
            {
                // An empty device field in the suffix must give a null Version, not a version with
                // empty text.
                Assert.Null(SecureBoardDfuFile.Load(folder.MakeDfuFile("Firmware", device: "")).Version);

                var path = folder.MakeDfuFile("Firmware");
                var bytes = File.ReadAllBytes(path);
                // The target name starts at byte 22, so byte 30 is the first zero of its padding
                // after "Firmware"; with that one bit changed, Load must still throw.
                bytes[30] ^= 1;
                File.WriteAllBytes(path, bytes);
                Assert.ThrowsAny<Exception>(() => SecureBoardDfuFile.Load(path));
                Assert.Throws<FileNotFoundException>(() => SecureBoardDfuFile.Load(path + ".missing"));
            }
        }

        [Fact]
        public void ReaderNeedsACardForVersionsAndDfuMode()
        {
            using (var folder = new DeviceFolder())
            {
                var dev = folder.AddDevice("1-1");
                var reader = PcscDevice.GetDevices("EVNOZA").Single();
                Assert.False(reader.IsCardInserted());
                // With no card file the stub's ConnectReader throws NoSmartcard, so both escape
                // commands fail before anything is sent.
                Assert.Throws<PCSCException>(() => reader.GetVersions());
                Assert.Throws<PCSCException>(() => reader.SetDfuMode());

                File.WriteAllText(Path.Combine(dev, "card"), string.Empty);
                Assert.True(reader.IsCardInserted());
                reader.GetVersions();
                Assert.Equal("1.2", reader.FirmwareVersion.ToString());
            }
        }

        [Fact]
        public void CardMonitorSeesCardsComeAndGo()
        {
            using (var folder = new DeviceFolder())
            {
                var card = Path.Combine(folder.AddDevice("1-1"), "card");
                var events = new BlockingCollection<string>();
                // The card is put in only after monitoring starts, since the stub monitor raises
                // changes and not the state it found at Start.
                using (var monitor = CardMonitor.Monitor("EVNOZA Keyboard 1-1"))
                {
                    monitor.Attached += (sender, e) => events.Add("attached");
                    monitor.Detached += (sender, e) => events.Add("detached");
                    monitor.Error += (sender, e) => events.Add("error " + (SCardError)e.ErrorCode);

                    File.WriteAllText(card, string.Empty);
                    Assert.Equal("attached", Next(events));
                    File.Delete(card);
                    Assert.Equal("detached", Next(events));
                    // Removing the whole folder makes the poll throw NoService, which must reach
                    // the Error handler as its error code.
                    Directory.Delete(folder.Root, true);
                    Assert.Equal("error NoService", Next(events));
                    // Restores the root so that disposing the device folder can still delete it.
                    Directory.CreateDirectory(folder.Root);
                }
            }
        }

        [Fact]
        public void DeviceDetectorSeesDevicesComeGoAndReenumerate()
        {
            using (var folder = new DeviceFolder())
            {
                var events = new BlockingCollection<string>();
                using (var detector = DeviceDetector.Monitor())
                {
                    detector.Attached += (sender, e) => events.Add("attached " + e.Name);
                    detector.Detached += (sender, e) => events.Add("detached " + e.Name);

                    var dev = folder.AddDevice("1-1");
                    // The device name is built from idVendor 046a, idProduct 01a2 in upper case
                    // and the folder name 1-1.
                    Assert.Equal(@"attached \\?\USB#VID_046A&PID_01A2#1-1", Next(events));
                    // A new devnum counts as re-enumeration: a detach and then an attach under the
                    // same name.
                    File.WriteAllText(Path.Combine(dev, "devnum"), "2\n");
                    Assert.Equal(@"detached \\?\USB#VID_046A&PID_01A2#1-1", Next(events));
                    Assert.Equal(@"attached \\?\USB#VID_046A&PID_01A2#1-1", Next(events));
                    Directory.Delete(dev, true);
                    Assert.Equal(@"detached \\?\USB#VID_046A&PID_01A2#1-1", Next(events));
                }
            }
        }

        /// <summary>
        /// The next event from a monitor's thread; "nothing" after five seconds.
        /// </summary>
        private static string Next(BlockingCollection<string> events) => events.TryTake(out var item, 5000) ? item : "nothing";
    }
}
