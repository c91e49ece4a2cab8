using System;

namespace ChyWizardLib
{
    /// <summary>
    /// A task that a wizard runs; a subclass lists its tasks as static instances.
    /// </summary>
    public abstract class WizardTask
    {
        [Flags]
        public enum Flags
        {
            FileIn = 0x01,          // reads an input file
            PropertyShowAll = 0x02, // offered only in extended mode
        }

        protected WizardTask() { }

        protected WizardTask(int id, string argument, Flags flags = 0)
        {
            ID = id;
            Argument = argument;
            TaskFlags = flags;
        }

        public int ID { get; }

        /// <summary>
        /// The task's name on the command line (/Task name).
        /// </summary>
        public string Argument { get; }

        public Flags TaskFlags { get; }

        public virtual bool IsValid => Argument != null;

        public bool IsArgument(string arg) => Argument != null && string.Equals(arg, Argument, StringComparison.OrdinalIgnoreCase);
    }
}
