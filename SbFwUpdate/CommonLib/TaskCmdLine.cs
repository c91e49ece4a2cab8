using ChyWizardLib;

namespace CommonLib
{
    /// <summary>
    /// A command line that names a wizard task (/Task name) and may ask to run it without a
    /// window (/silent).
    /// </summary>
    public abstract class TaskCmdLine<T> : CmdLine where T : WizardTask
    {
        protected TaskCmdLine(string[] cmdLineArgs) : base(cmdLineArgs) { }

        /// <summary>
        /// The task of the /Task switch; GetInvalidTask() when it is missing or unknown.
        /// </summary>
        public T Task
        {
            get
            {
                var arg = GetArgument("Task");
                return (arg != null ? GetTaskArgument(arg) : null) ?? GetInvalidTask();
            }
        }

        public bool Silent => HasArgument("silent");

        protected abstract T GetInvalidTask();
        protected abstract T GetTaskArgument(string arg);

        public static string CreateArgument(string name, T task) => CreateArgument(name, task?.Argument);
    }
}
