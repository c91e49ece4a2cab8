/*
 * Specializes the generic task command line for update tasks: task names map through
 * UpdateTask.GetTask, and UpdateTask.None stands for the invalid task.
 */
using CommonLib;
using SbFwUpdate;

namespace SbFwUpdate
{
	class WizardCmdLine: TaskCmdLine<UpdateTask>
    {
		public WizardCmdLine(string[] cmdLineArgs) : base(cmdLineArgs) { }

		protected override UpdateTask GetInvalidTask()
		{
			return UpdateTask.None;
		}

		protected override UpdateTask GetTaskArgument(string arg)
		{
			return UpdateTask.GetTask(arg);
		}
	}
}
