/*
 * Tests of the wizard: its command-line parsing, the command line it records, file validation on
 * the file page, a full update run, its reaction to device events, and recording to a batch file.
 * The wizard is shown as a real form and driven with NextPage. Pump runs the message loop until
 * work that ends through window messages is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AeroWizard;
using ChyWizardLib;
using Xunit;

namespace SbFwUpdate.Tests
{
    public class WizardTests
    {
        [Fact]
        public void CommandLineNamesTheTask()
        {
            // Switch names and task values match regardless of case, and a value containing a
            // space stays one argument.
            var cmdLine = new WizardCmdLine(new[] { "/task", "updatefw", "/LoadDFU", "/tmp/fw 1.dfu", "/silent" });
            Assert.Same(UpdateTask.UpdateFirmware, cmdLine.Task);
            Assert.Equal("/tmp/fw 1.dfu", cmdLine.GetArgument("LoadDFU"));
            Assert.True(cmdLine.Silent);

            // Assert.Same shows an unknown task and a missing task both give the one shared None
            // instance.
            Assert.Same(UpdateTask.None, new WizardCmdLine(new[] { "/Task", "Format" }).Task);
            Assert.Same(UpdateTask.None, new WizardCmdLine(new[] { "/ExtendedMode" }).Task);
            Assert.Same(UpdateTask.UpdateBootloader, UpdateTask.GetTask("UpdateBootLdr"));
            // GetTask itself returns null for an unknown name; mapping that to None is left to the
            // command-line parser.
            Assert.Null(UpdateTask.GetTask("Format"));
        }

        [Fact]
        public void RecordedCommandLineRunsTheTaskSilently()
        {
            var update = new Update { TaskAction = UpdateTask.UpdateBootloader, InputPath = "/tmp/bl 1.dfu" };
            // The task is written by its command-line name, and the path with a space is quoted.
            Assert.Equal("/Task UpdateBootLdr /LoadDFU \"/tmp/bl 1.dfu\" /silent", update.GetCommandLine());
        }

        [Fact]
        public void FilePageAcceptsOnlyFilesForTheTask()
        {
            using (var folder = new DeviceFolder())
            {
                // A firmware file is accepted and a bootloader file is not; a file made with null
                // is accepted, while "Other" and a path that does not exist are refused.
                Assert.True(OpenFilePage(folder.MakeDfuFile("Firmware")));
                Assert.False(OpenFilePage(folder.MakeDfuFile("Bootloader")));
                Assert.True(OpenFilePage(folder.MakeDfuFile(null)));
                Assert.False(OpenFilePage(folder.MakeDfuFile("Other")));
                Assert.False(OpenFilePage(Path.Combine(folder.Root, "missing.dfu")));
            }
        }

        /// <summary>
        /// Whether the file page lets the firmware update go on with the file.
        /// </summary>
        private static bool OpenFilePage(string path)
        {
            // One NextPage moves from the task page to the file page, and AllowNext is read before
            // the wizard is closed.
            using (var wizard = new Wizard(new Update { TaskAction = UpdateTask.UpdateFirmware, InputPath = path }))
            {
                var pages = Show(wizard);
                pages.NextPage();
                var allowNext = pages.SelectedPage.AllowNext;
                wizard.Close();
                return allowNext;
            }
        }

        [Fact]
        public void WizardSwitchesTheKeyboardToDfuModeAndUploads()
        {
            using (var folder = new DeviceFolder())
            {
                var dev = folder.AddDevice("1-1", card: true);
                var path = folder.MakeDfuFile("Firmware");

                using (var wizard = new Wizard(new Update { TaskAction = UpdateTask.UpdateFirmware, InputPath = path }))
                {
                    var pages = Show(wizard);
                    pages.NextPage();   // task → file
                    pages.NextPage();   // file → device: a reader with a card
                    pages.NextPage();   // DFU mode; the device monitor finds the DFU device
                    // The button text changes only after the device monitor has seen the DFU
                    // device, so the test waits for it; the ampersand marks the access key.
                    Pump(() => pages.NextButtonText == "&Upload");
                    pages.NextPage();   // upload
                    // The upload finishes asynchronously, so the test waits for the finish page
                    // before closing.
                    Pump(() => pages.SelectedPage.IsFinishPage);
                    wizard.Close();
                }

                // The check comes after the wizard is disposed, when the upload has ended.
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(dev, "download.dfu")));
            }
        }

        [Fact]
        public void DeviceEventOfTheKeyboardInAnyCaseChecksTheDevices()
        {
            using (var folder = new DeviceFolder())
            using (var wizard = new Wizard(new Update { TaskAction = UpdateTask.UpdateFirmware, InputPath = folder.MakeDfuFile("Firmware") }))
            {
                var pages = Show(wizard);
                // HandleDeviceEvent is a private instance method, so it is called by reflection,
                // as if the device monitor had reported the event.
                var handleDeviceEvent = typeof(Wizard).GetMethod("HandleDeviceEvent", BindingFlags.NonPublic | BindingFlags.Instance);

                // a path of another form is passed over; a lowercase USB path is the keyboard's
                handleDeviceEvent.Invoke(wizard, new object[] { new CommonLib.MonitorDeviceEventArgs(@"\\?\HID#VID_046A&PID_01A2&MI_00#7&1") });
                handleDeviceEvent.Invoke(wizard, new object[] { new CommonLib.MonitorDeviceEventArgs(@"\\?\usb#vid_046a&pid_01a2#5&1") });
                // The folder holds no device, so the check started by the USB event sets this text
                // on the device page; it appears only once the message loop has run.
                Pump(() => pages.Pages.Single(p => p.Name == "wizpgDevice").Text == "No SECURE BOARD device found");
                wizard.Close();
            }
        }

        [Fact]
        public void RecordingWritesTheBatchFileInsteadOfRunning()
        {
            using (var folder = new DeviceFolder())
            {
                var path = folder.MakeDfuFile("Firmware");
                var batch = Path.Combine(folder.Root, "update.cmd");

                // Passing a batch path as the third argument makes the wizard record the update
                // instead of running it.
                using (var wizard = new Wizard(new Update { TaskAction = UpdateTask.UpdateFirmware, InputPath = path }, ChyWizardBase.Flags.None, batch))
                {
                    var pages = Show(wizard);
                    pages.NextPage();   // task → file
                    pages.NextPage();   // file → batch
                    pages.NextPage();   // finish
                }

                // Only the end of the file is checked: a closing quote, the same switches
                // GetCommandLine produces, then a CRLF line ending.
                Assert.EndsWith($"\" /Task UpdateFW /LoadDFU {path} /silent\r\n", File.ReadAllText(batch));
            }
        }

        /// <summary>
        /// The wizard must be shown before its page control is looked up; Single also asserts there
        /// is exactly one.
        /// </summary>
        private static WizardControl Show(Wizard wizard)
        {
            wizard.Show();
            return wizard.Controls.OfType<WizardControl>().Single();
        }

        /// <summary>
        /// Runs the wizard's events until the condition holds; fails after ten seconds.
        /// </summary>
        private static void Pump(Func<bool> condition)
        {
            // The deadline is fixed once, so the ten seconds count from the first check rather
            // than from each loop pass.
            var end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // DoEvents handles queued window messages, letting work that completes on the UI
                // thread change the condition.
                Application.DoEvents();
            }
        }
    }
}
