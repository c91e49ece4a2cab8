using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SR = Localization.Localization;

namespace ChyWizardLib
{
    /// <summary>
    /// The settings of one task run. The notifications go to LogEvent (the silent run writes
    /// them to the console) and to ActionNotified (the wizard's execute page shows them).
    /// </summary>
    public abstract class WizardSettings
    {
        public string InputPath { get; set; }
        public bool AllowSelect { get; set; } = true;
        public virtual WizardTask WizardTask { get; set; }

        public Action<string, EventLogEntryType> LogEvent { get; set; }

        /// <summary>
        /// An action with its progress in percent (-1: none); called from any thread.
        /// </summary>
        public Action<string, int> ActionNotified { get; set; }

        /// <summary>
        /// The message of the last success or failure.
        /// </summary>
        public string ResultMessage { get; private set; }

        public abstract Task<bool> RunTaskAsync();

        // Arguments to reconstruct the settings in a new process

        protected abstract string GetTaskArgument();
        protected abstract string GetLoadArgument();
        protected abstract string GetSaveArgument();

        /// <summary>
        /// The arguments that run the task again, without a window.
        /// </summary>
        public string GetCommandLine()
        {
            return string.Join(" ", new[] { GetTaskArgument(), GetLoadArgument(), GetSaveArgument(), "/silent" }.Where(arg => !string.IsNullOrEmpty(arg)));
        }

        // Notifications

        protected void NotifyAction(string message, int percent = -1)
        {
            LogEvent?.Invoke(message, EventLogEntryType.Information);
            ActionNotified?.Invoke(message, percent);
        }

        protected bool NotifySuccess(string message)
        {
            ResultMessage = message;
            LogEvent?.Invoke(message, EventLogEntryType.Information);
            return true;
        }

        protected bool NotifyFailure(string message = null)
        {
            ResultMessage = message ?? SR._("The task could not be completed.");
            LogEvent?.Invoke(ResultMessage, EventLogEntryType.Error);
            return false;
        }

        protected T NotifyFailure<T>(string message = null) where T : class
        {
            NotifyFailure(message);
            return null;
        }

        protected bool NotifyInternalFailure(string location)
        {
            return NotifyFailure(string.Format(SR._("The task could not be completed (internal failure in {0})."), location));
        }
    }
}
