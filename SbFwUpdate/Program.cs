/*
 * Parses the command line and then does one of three things: prints help, runs a single update
 * task without a window, or opens the wizard. An Update object built from the /Task and /LoadDFU
 * arguments serves as the defaults for both of the last two paths. In silent mode it is given
 * OutputMessage as its log callback and a device-change logger, checks devices, and its async task
 * is waited on synchronously to produce the exit code. MonitorErrorEventArgs carries a numeric
 * code and a message, built either from a smart card error or directly.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

using PCSC;

using CommonLib.ConsoleIO;
using static Localization.Localization;
using SbFwUpdate.Properties;


/**
   Event arguments for monitor errors.
   
   @see PCSC.Utils.SCardHelper
*/
namespace SbFwUpdate
{
	class MonitorErrorEventArgs : EventArgs
	{
		public MonitorErrorEventArgs(SCardError code)
		{
			// Storing the enum as an int lets both constructors expose the same ErrorCode type.
			ErrorCode = (int) code;
			// The x format on the enum prints its underlying value in hexadecimal, followed by the
			// PC/SC library's text for that error.
			Message = String.Format(_("Smart card error {0:x}:\n{1}"),
			                        code,
			                        PCSC.Utils.SCardHelper.StringifyError(code));
		}

		/// <summary>
		/// When no message is passed, Message stays null.
		/// </summary>
		public MonitorErrorEventArgs(int code, string message = null) {
			ErrorCode = code;
			Message   = message;
		}

		public int ErrorCode {
			get;
		}

		public string Message {
			get;
		}
	}
}


/**
   Main program.
*/
namespace SbFwUpdate
{
	static class Program
	{
		/**
		   The program entry: /? prints the help, /Task <task> /silent runs the task without a
		   window (exit code 0 on success, 1 otherwise), anything else opens the wizard.
		*/
		[STAThread]
		static int Main (string[] args)
		{
			var cmdLine = new WizardCmdLine (args);

			// /? takes precedence over every other option; it prints help and the program exits
			// with code 0 without touching devices.
			if (cmdLine.HasArgument ("?")) {
				CommonLib.ConsoleIO.Console.WriteOutput (AssemblyTitle + "\n\n" + CmdLineDescription + Copyright + "\n\n" + License);
				return 0;
			}

			// One defaults object feeds both the silent run and the wizard, and a missing /LoadDFU
			// becomes an empty path rather than null.
			var defaults = new Update {
				TaskAction = cmdLine.Task,
				InputPath = cmdLine.GetArgument ("LoadDFU") ?? string.Empty,
			};

			if (cmdLine.Silent) {
				// An invalid task is rejected before any logging is wired up or device is checked.
				if (!defaults.TaskAction.IsValid) {
					OutputMessage (_("Unknown or missing update task."), EventLogEntryType.Error);
					return 1;
				}

				defaults.LogEvent = OutputMessage;
				// The handler is attached before CheckDevices runs, so any DeviceChanged raised
				// during that check is logged.
				defaults.DeviceChanged += defaults.LogDeviceChanged;
				defaults.CheckDevices ();
				try {
					// GetAwaiter().GetResult() blocks until the task finishes and rethrows its
					// original exception unwrapped; a true result maps to exit code 0 and false to
					// 1.
					return defaults.RunTaskAsync ().GetAwaiter ().GetResult () ? 0 : 1;
				}
				catch (Exception ex) {
					// e.g. a reader without a card cannot be switched to DFU mode
					OutputMessage (ex.Message, EventLogEntryType.Error);
					return 1;
				}
			}

			// Visual styles and text rendering must be configured before the first window is
			// created.
			Application.EnableVisualStyles ();
			Application.SetCompatibleTextRenderingDefault (false);

			// A bare /RecordTask yields an empty string, while an absent one yields null, so the
			// wizard receives different values for the two cases.
			var wizard = new Wizard (defaults,
			                         cmdLine.HasArgument ("ExtendedMode") ? ChyWizardLib.ChyWizardBase.Flags.ExtendedMode : ChyWizardLib.ChyWizardBase.Flags.None,
			                         cmdLine.HasArgument ("RecordTask") ? cmdLine.GetArgument ("RecordTask") ?? string.Empty : null);
			// A missing or non-numeric /SearchDelay leaves the wizard's own delay unchanged.
			if (int.TryParse (cmdLine.GetArgument ("SearchDelay"), out var delay))
				wizard.DeviceSearchDelay = delay;

			// Application.Run blocks until the wizard closes, and the exit code on this path is 0
			// regardless of the outcome.
			Application.Run (wizard);
			return 0;
		}

		// general about
		public static string Copyright
		{
			get
			{
				return "Uses AeroWizard 2.2.7 © 2020 by Jordan Smith (https://projects.example/jsmith/AeroWizard), distributed under the MIT license\r\n\r\n" +
					Localization.Localization.Copyright + "\r\n\r\n" +
					"Uses PCSC-sharp 6.1.3 © 2022 by Casey Brown (https://projects.example/cbrown/pcsc-sharp), licensed according to https://projects.example/cbrown/pcsc-sharp/blob/master/COPYING.txt (2022/03/09)";
			}
		}

		public static string License
		{
			get
			{
				// The bundled library license text uses bare newlines, so they are converted to
				// CRLF to match the other text.
				return Localization.Localization.License + "\r\n\r\n" + Resources.LICENSE_pcsc_sharp.Replace ("\n", "\r\n");
			}
		}

		// command line description
		static string CmdLineDescription
		{
			get
			{
				// The task names shown come from UpdateTask.Argument, the same values the command
				// line parses, so the help cannot drift from the accepted names.
				return _("Runs CHERRY SECURE BOARD device firmware update.") + "\n\n" +

					_("Setting options:\nSet defaults for configuration values in the UI or when running an update task.") + "\n\n" + 

					_("[/LoadDFU <path to DFU file>]\nSets the path to the DFU file to be loaded.") + "\n\n" +

					_("[/SearchDelay <milliseconds>]\nSets the delay time for device attachment/removal detection (default: 50 ms).") + "\n\n" + 

					_("Mode options:") + "\n\n" + 

					_("[/ExtendedMode]\nAllows to run extended update tasks in the UI, e.g. update the bootloader.") + "\n\n" + 

					_("[/Task <update task> [/silent]]\nPreselects an update task. Runs the task without displaying a UI when /silent option is selected.") + "\n\t" +
					_("<update task>:") + "\n\t" +
					$"{UpdateTask.UpdateFirmware.Argument}\t\t{_("Update firmware")}\n\t" +
					$"{UpdateTask.UpdateBootloader.Argument}\t\t{_("Update bootloader")}\n\n" +
	
					_("[/RecordTask [<path to batch file>]]\nWrites the settings to a batch file in order to run the task automatically. Does not execute the task selected in the UI.") + "\n\n";
			}
		}

		static string _assemblyTitle;
		static string AssemblyTitle {
			get {
				// The title is fetched on first access and cached for later calls.
				if(_assemblyTitle == null) {
					_assemblyTitle = CommonLib.AboutBox.AssemblyTitle;
				}
				return _assemblyTitle;
			}
		}


		/**
		   The message output callback.
		   
		   @param message the input message
		   @param level   the message level
		*/
		public static void OutputMessage (string message, EventLogEntryType level)
		{
			// Information goes to standard output, while warnings and errors go to the error
			// stream.
			if (level == EventLogEntryType.Information)
				CommonLib.ConsoleIO.Console.WriteOutput (message);
			else
				CommonLib.ConsoleIO.Console.WriteError (message);
		}
	}
}
