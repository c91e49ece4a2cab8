/*
 * End-to-end tests of the program's entry point, run through reflection with the console
 * redirected so its text can be checked. Exit code 0 means success and 1 failure, with the reason
 * written to standard error.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SbFwUpdate.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SilentRunUpdatesAKeyboardWithACard()
        {
            using (var folder = new DeviceFolder())
            {
                // The device has a card but is not in DFU mode, yet the silent run still leaves
                // the file on it.
                var dev = folder.AddDevice("1-1", card: true);
                var path = folder.MakeDfuFile("Firmware");

                Assert.Equal(0, Main(out var output, out _, "/Task", "UpdateFW", "/LoadDFU", path, "/silent"));
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(dev, "download.dfu")));
                // Progress goes to standard output and reaches 100%.
                Assert.Contains("100%", output);
            }
        }

        [Fact]
        public void SilentRunFailsWithTheReason()
        {
            using (var folder = new DeviceFolder())
            {
                var path = folder.MakeDfuFile("Firmware");

                // An empty folder holds no device, so the run fails with exit code 1.
                Assert.Equal(1, Main(out _, out var error, "/Task", "UpdateFW", "/LoadDFU", path, "/silent"));
                Assert.Contains("No SECURE BOARD device found", error);

                // A device added with neither a card nor DFU mode gets past the search but not the
                // card check.
                folder.AddDevice("1-1");
                Assert.Equal(1, Main(out _, out error, "/Task", "UpdateFW", "/LoadDFU", path, "/silent"));
                Assert.Contains("requires a smart card", error);

                // "Format" is no known task name.
                Assert.Equal(1, Main(out _, out error, "/Task", "Format", "/silent"));
                Assert.Contains("Unknown or missing update task", error);
            }
        }

        [Fact]
        public void HelpNamesTheSwitchesAndTheLicences()
        {
            // The help text goes to standard output with exit code 0.
            Assert.Equal(0, Main(out var output, out _, "/?"));
            Assert.Contains("[/RecordTask [<path to batch file>]]", output);
            Assert.Contains("Redistribution and use in source and binary forms", output);
        }

        /// <summary>
        /// Main is static and non-public, so it is reached by reflection, and it runs against the
        /// redirected console.
        /// </summary>
        private static int Main(out string output, out string error, params string[] args)
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                // args is wrapped in an object array because Invoke spreads an object array over
                // the method's parameters; passing the strings directly would supply them as
                // separate arguments.
                return (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
            }
            finally
            {
                // The old writers are restored in finally, so a throwing Main does not leave later
                // tests writing into these StringWriters; the out values are also taken there so
                // they are set on every path.
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = stdout.ToString();
                error = stderr.ToString();
            }
        }
    }
}
