/*
 * Defines the wizard's tasks as fixed static instances of a sealed class with private
 * constructors, so no other values can be created. Each update instance carries a numeric id, a
 * command-line name and flags, and GetTask maps an argument back to an instance through
 * IsArgument, or returns null.
 */
using ChyWizardLib;
using CommonLib;

namespace SbFwUpdate
{
    public sealed class UpdateTask : WizardTask
    {
        // This class represents an enumeration, therefore it can't be instantiated

        private enum Task { None, UpdateFirmware, UpdateBootloader, Max };

        private UpdateTask() { }

        private UpdateTask(Task id, string name, Flags flags = 0) : base((int)id, name, flags) { }

        // Actual tasks

        public static UpdateTask None = new UpdateTask();
        public static UpdateTask UpdateFirmware = new UpdateTask(Task.UpdateFirmware, 
            "UpdateFW", Flags.FileIn);
        public static UpdateTask UpdateBootloader = new UpdateTask(Task.UpdateBootloader,
            "UpdateBootLdr", Flags.PropertyShowAll | Flags.FileIn);

        // Properties

        public override bool IsValid
        {
            get
            {
                // Only ids strictly between None and Max, that is 1 and 2, count as valid.
                return (ID > (int)Task.None && ID < (int)Task.Max);
            }
        }

        public bool Update
        {
            get { return ((this == UpdateFirmware) || (this == UpdateBootloader)); }
        }

        // Task lookup

        public static UpdateTask GetTask(string arg)
        {
            if (UpdateFirmware.IsArgument(arg))
                return UpdateFirmware;

            if (UpdateBootloader.IsArgument(arg))
                return UpdateBootloader;

            return null;
        }
    }
}
