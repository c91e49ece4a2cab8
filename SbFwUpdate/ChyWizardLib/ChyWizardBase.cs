/*
 * Builds the wizard's pages in code and moves a task through them. Derived forms call DefineTask
 * to fill the task page, and they supply the settings, the file filter and the file check through
 * the abstract members. Committing the task page sends Next to the chosen task's first page. The
 * load page enables Next only when ValidateInputFile yields a file. The execute page runs the
 * settings returned by GetSettings and then moves itself to the result page. The checked radio
 * button in _tasks is the one record of the chosen task, read through SelectedTask by the commit,
 * the execute page and Mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using AeroWizard;

using static Localization.Localization;

namespace ChyWizardLib
{
    /// <summary>
    /// The wizard form. Pages: task, load (wizpgLoad), the derived form's own pages, execute
    /// (wizpgExecute) and result. In recording mode the load page leads to wizpgBatch instead,
    /// which writes the task's command line to a batch file and ends without running the task.
    /// </summary>
    public abstract class ChyWizardBase : Form
    {
        [Flags]
        public enum Flags
        {
            None = 0,
            ExtendedMode = 0x01,    // offers the tasks flagged PropertyShowAll
        }

        /// <summary>
        /// Its members take their values from ProgressBarStyle, so the execute page can cast a
        /// task's style straight to ProgressBarStyle.
        /// </summary>
        public enum ProgressStyle
        {
            Marquee = ProgressBarStyle.Marquee,
        }

        /// <summary>
        /// Links a task to the radio button that selects it, the first of its own pages and the
        /// progress bar style shown while it runs.
        /// </summary>
        private class TaskDefinition
        {
            public WizardTask Task;
            public RadioButton Radio;
            public WizardPage FirstPage;
            public ProgressStyle Style;
        }

        /// <summary>
        /// Holds the tasks in the order DefineTask offered them; SelectedTask returns the first one
        /// whose radio button is checked.
        /// </summary>
        private readonly List<TaskDefinition> _tasks = new List<TaskDefinition>();
        private readonly Flags _flags;
        /// <summary>
        /// Null means the task runs; otherwise it is the starting text of the batch page's file
        /// box.
        /// </summary>
        private readonly string _recordingTarget;
        /// <summary>
        /// Keeps the icon kind, because the picture box holds only the bitmap made from it.
        /// </summary>
        private MessageBoxIcon _runTaskIcon;

        #region Construction

        /// <summary>
        /// Builds every control; the other constructor chains to this one, so the controls exist
        /// before it fills the load path box.
        /// </summary>
        protected ChyWizardBase()
        {
            InitializeComponent();
        }

        /// <param name="recordingTarget">null: run the task; else the batch file to record it in
        /// (empty: chosen on the batch page)</param>
        protected ChyWizardBase(WizardSettings defaults, Flags flags, string recordingTarget, CultureInfo culture) : this()
        {
            Defaults = defaults;
            Culture = culture;
            _flags = flags;
            _recordingTarget = recordingTarget;

            // With no defaults the box stays empty. The box's TextChanged handler validates only
            // while the load page is shown, so this assignment runs no check yet.
            textBoxLoadPath.Text = defaults?.InputPath;
        }

        /// <summary>
        /// Offers the task on the task page, unless it is flagged PropertyShowAll outside extended
        /// mode. The defaults' task is preselected, else the first one.
        /// </summary>
        protected void DefineTask(WizardTask task, string caption, WizardPage firstPage, ProgressStyle progressStyle, string description)
        {
            if (task.TaskFlags.HasFlag(WizardTask.Flags.PropertyShowAll) && !_flags.HasFlag(Flags.ExtendedMode))
                return;

            var radio = new RadioButton { Text = caption, AutoSize = true };
            panelTasks.Controls.Add(radio);
            // The left margin of 20 indents the description under its radio button, and a maximum
            // size of 500 by 0 wraps the text at 500 pixels with no height limit.
            panelTasks.Controls.Add(new Label { Text = description, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(20, 0, 3, 12) });
            // Radio buttons in one panel exclude each other, so checking a later one unchecks the
            // earlier one. With tasks A then B and B as the default task, A is checked first and B
            // then takes the check; with A as the default, A stays checked.
            radio.Checked = _tasks.Count == 0 || task == Defaults?.WizardTask;

            _tasks.Add(new TaskDefinition { Task = task, Radio = radio, FirstPage = firstPage, Style = progressStyle });
        }

        #endregion Construction

        #region Properties

        protected WizardSettings Defaults { get; }
        protected CultureInfo Culture { get; }
        /// <summary>
        /// An empty target still counts as recording; the file name is then chosen on the batch
        /// page.
        /// </summary>
        protected bool RecordingMode => _recordingTarget != null;

        /// <summary>
        /// Set when the result page starts the task again; the page it returns to clears it.
        /// </summary>
        protected bool IsRestarting { get; set; }

        /// <summary>
        /// Null until a task has been defined.
        /// </summary>
        private TaskDefinition SelectedTask => _tasks.FirstOrDefault(t => t.Radio.Checked);

        /// <summary>
        /// The task chosen on the task page.
        /// </summary>
        protected WizardTask Mode => SelectedTask?.Task;

        /// <summary>
        /// Set by ValidateLoadPath: null when the path is empty or ValidateInputFile rejects it.
        /// </summary>
        protected CommonLib.IFile InputFile { get; private set; }
        protected string InputFilePath => textBoxLoadPath.Text;

        /// <summary>
        /// The text of the Next button; null restores the default.
        /// </summary>
        protected string NextButtonText
        {
            get => wizardCtrl.NextButtonText;
            set => wizardCtrl.NextButtonText = value;
        }

        protected string LoadPathTitle
        {
            get => wizpgLoad.Text;
            set => wizpgLoad.Text = value;
        }

        protected string RunTaskTitle
        {
            get => wizpgExecute.Text;
            set => wizpgExecute.Text = value;
        }

        protected string RunTaskMessage
        {
            get => labelRunMessage.Text;
            set => labelRunMessage.Text = value;
        }

        protected MessageBoxIcon RunTaskIcon
        {
            get => _runTaskIcon;
            set
            {
                _runTaskIcon = value;
                // A kind with no case in GetIcon, such as None, gives a null image and clears the
                // picture.
                SetImage(pictureBoxRunIcon, GetIcon(value));
            }
        }

        protected string RepeatTaskCaption
        {
            get => buttonRepeat.Text;
            set => buttonRepeat.Text = value;
        }

        #endregion Properties

        #region Overridables

        /// <summary>
        /// Called once for each run and once for each batch command line built, so each call reads
        /// the pages as they are then.
        /// </summary>
        protected abstract WizardSettings GetSettings();
        protected abstract string GetInputFileFilter(out string defaultExt);
        protected abstract bool ValidateInputFile(string path, out CommonLib.IFile file);

        /// <summary>
        /// Called each time the load page is shown; sets LoadPathTitle and wizpgLoad.NextPage.
        /// </summary>
        protected virtual void InitLoadPathPage() { }

        /// <summary>
        /// Called each time the execute page is shown, before the task runs.
        /// </summary>
        protected virtual void InitRunTaskPage() { }

        /// <summary>
        /// Called when a task has been chosen, before its pages are shown.
        /// </summary>
        protected virtual void ResetWizardPages() { }

        /// <summary>
        /// Called when the result page starts the task again.
        /// </summary>
        protected virtual void OnWizardRestarting() { }

        /// <summary>
        /// Stops watching for devices; called when the wizard closes.
        /// </summary>
        protected virtual void CancelMonitoring() { }

        /// <summary>
        /// Called by the About button.
        /// </summary>
        protected virtual void OnAppAbout() { }

        #endregion Overridables

        #region Page: Task

        private void wizpgTask_Commit(object sender, WizardPageConfirmEventArgs e)
        {
            // The wizard control follows this NextPage when the user presses Next, so the chosen
            // task's own first page comes after the task page.
            wizpgTask.NextPage = SelectedTask.FirstPage;
            ResetWizardPages();
        }

        #endregion Page: Task

        #region Page: Load

        private void wizpgLoad_Initialize(object sender, WizardPageInitEventArgs e)
        {
            // The derived form sets its title and next page first. The path is checked again each
            // time because it may have changed while the page was not shown.
            InitLoadPathPage();
            ValidateLoadPath();
        }

        private void ValidateLoadPath()
        {
            CommonLib.IFile file = null;

            // An empty path clears the status text and image and leaves Next disabled.
            if (string.IsNullOrEmpty(InputFilePath))
                SetInputFileStatus();
            else if (!ValidateInputFile(InputFilePath, out file))
                file = null;

            InputFile = file;
            wizpgLoad.AllowNext = file != null;
        }

        /// <summary>
        /// Shows a message about the chosen file; the image, if any, is owned by the page.
        /// </summary>
        protected void SetInputFileStatus(string message = null, Image image = null)
        {
            labelLoadStatus.Text = message;
            SetImage(pictureBoxLoadStatus, image);
        }

        private void buttonLoadBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                // The default extension is added when the user types a name without one.
                dialog.Filter = GetInputFileFilter(out var defaultExt);
                dialog.DefaultExt = defaultExt;
                dialog.FileName = InputFilePath;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    textBoxLoadPath.Text = dialog.FileName;
            }
        }

        #endregion Page: Load

        #region Page: Execute and Result

        /// <summary>
        /// The handler is async void, so the wizard goes on while the task runs and the code after
        /// the await resumes on the UI thread. Exceptions from GetSettings or the task become a
        /// failed result that shows the exception's message.
        /// </summary>
        private async void wizpgExecute_Initialize(object sender, WizardPageInitEventArgs e)
        {
            InitRunTaskPage();
            ResetRunTaskPage();
            progressBar.Style = (ProgressBarStyle)SelectedTask.Style;

            bool success;
            string message;
            try
            {
                var settings = GetSettings();
                // BeginInvoke posts the update to the UI thread, because the task may notify from
                // any thread. It does not wait for the update.
                settings.ActionNotified = (action, percent) => BeginInvoke(new Action(() => ShowAction(action, percent)));
                success = await settings.RunTaskAsync();
                message = settings.ResultMessage;
            }
            catch (Exception ex)
            {
                success = false;
                message = ex.Message;
            }

            wizpgResult.Text = success ? _("Task Completed") : _("Task Failed");
            labelResult.Text = message;
            SetImage(pictureBoxResult, GetIcon(success ? MessageBoxIcon.Information : MessageBoxIcon.Error));
            // The repeat button is shown only when the derived form has given it a caption.
            buttonRepeat.Visible = !string.IsNullOrEmpty(RepeatTaskCaption);
            // The execute page allows no Next, Back or Cancel, so this call is the only way the
            // page is left.
            wizardCtrl.NextPage(wizpgResult);
        }

        private void ShowAction(string action, int percent)
        {
            labelAction.Text = action;
            // A percent of -1 leaves the bar as it is, for example still in marquee style. The
            // first real value, say 45, switches the bar to continuous and fills it to 45. Values
            // must stay within 0 to 100, the bar's default range.
            if (percent >= 0)
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = percent;
            }
        }

        /// <summary>
        /// Clears what a previous run left on the page; the bar's style is set again by the execute
        /// page.
        /// </summary>
        private void ResetRunTaskPage()
        {
            labelAction.Text = string.Empty;
            progressBar.Value = 0;
        }

        /// <summary>
        /// Starts the task again at the page that follows the load page.
        /// </summary>
        private void buttonRepeat_Click(object sender, EventArgs e)
        {
            // The flag is set before OnWizardRestarting runs, so the override already sees it.
            IsRestarting = true;
            OnWizardRestarting();
            // Skips the task and load pages and keeps the chosen task and file.
            wizardCtrl.NextPage(wizpgLoad.NextPage);
        }

        #endregion Page: Execute and Result

        #region Page: Batch

        private void wizpgBatch_Initialize(object sender, WizardPageInitEventArgs e)
        {
            // Text the user has already entered survives a return to this page; the first time,
            // the box takes the recording target, and an empty target leaves it empty.
            if (string.IsNullOrEmpty(textBoxBatch.Text))
                textBoxBatch.Text = _recordingTarget;

            // The command is rebuilt each time the page is shown, so it follows the current
            // settings.
            labelCommandLine.Text = GetBatchCommand();
            wizpgBatch.AllowNext = !string.IsNullOrEmpty(textBoxBatch.Text);
        }

        private void wizpgBatch_Commit(object sender, WizardPageConfirmEventArgs e)
        {
            try
            {
                // Replaces any existing file; the command ends with a CRLF line ending, as batch
                // files use.
                File.WriteAllText(textBoxBatch.Text, GetBatchCommand() + "\r\n");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Keeps the page open so the user can pick another file.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The executable path is quoted. When GetSettings returns null, no arguments follow it.
        /// </summary>
        private string GetBatchCommand() => $"\"{Application.ExecutablePath}\" {GetSettings()?.GetCommandLine()}";

        private void buttonBatchBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = _("Batch files (*.cmd;*.bat)|*.cmd;*.bat|All files (*.*)|*.*");
                dialog.DefaultExt = "cmd";
                dialog.FileName = textBoxBatch.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    textBoxBatch.Text = dialog.FileName;
            }
        }

        #endregion Page: Batch

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Device watching stops before the base class raises FormClosed.
            CancelMonitoring();
            base.OnFormClosed(e);
        }

        private static Image GetIcon(MessageBoxIcon icon)
        {
            // Each call makes a new bitmap, which SetImage may later dispose.
            switch (icon)
            {
            case MessageBoxIcon.Error:
                return SystemIcons.Error.ToBitmap();
            case MessageBoxIcon.Warning:
                return SystemIcons.Warning.ToBitmap();
            case MessageBoxIcon.Information:
                return SystemIcons.Information.ToBitmap();
            default:
                return null;
            }
        }

        /// <summary>
        /// The image shown before is disposed, unless it is shown again.
        /// </summary>
        private static void SetImage(PictureBox pictureBox, Image image)
        {
            // Without this check, setting the same image again would dispose the image that stays
            // on show.
            if (!ReferenceEquals(pictureBox.Image, image))
            {
                pictureBox.Image?.Dispose();
                pictureBox.Image = image;
            }
        }

        #region Components

        /// <summary>
        /// Builds the pages and adds them to the wizard in the order task, load, execute, result
        /// and batch; Next from the task page then follows the NextPage set at commit. Finishing
        /// closes the form. The About button is brought to the front so it is drawn over the wizard
        /// control, which fills the form.
        /// </summary>
        private void InitializeComponent()
        {
            wizardCtrl = new WizardControl { Dock = DockStyle.Fill };
            wizpgTask = new WizardPage { Name = "wizpgTask", Text = _("Select Task") };
            wizpgLoad = new WizardPage { Name = "wizpgLoad" };
            wizpgExecute = new WizardPage { Name = "wizpgExecute", AllowNext = false, AllowBack = false, AllowCancel = false };
            wizpgResult = new WizardPage { Name = "wizpgResult", IsFinishPage = true, AllowBack = false };
            wizpgBatch = new WizardPage { Name = "wizpgBatch", Text = _("Record Task"), IsFinishPage = true };
            // The page for a task's output file; this program's tasks write none.
            wizpgSave = new WizardPage { Name = "wizpgSave" };

            panelTasks = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            wizpgTask.Controls.Add(panelTasks);

            textBoxLoadPath = new TextBox { Location = new Point(0, 24), Size = new Size(440, 23) };
            textBoxLoadPath.TextChanged += (sender, e) => { if (wizardCtrl.SelectedPage == wizpgLoad) ValidateLoadPath(); };
            var buttonLoadBrowse = new Button { Text = _("&Browse..."), Location = new Point(450, 23), Size = new Size(90, 25) };
            buttonLoadBrowse.Click += buttonLoadBrowse_Click;
            pictureBoxLoadStatus = new PictureBox { Location = new Point(0, 64), Size = new Size(32, 32) };
            labelLoadStatus = new Label { Location = new Point(40, 64), Size = new Size(500, 120) };
            wizpgLoad.Controls.AddRange(new Control[] { new Label { Text = _("DFU &file:"), Location = new Point(0, 4), AutoSize = true }, textBoxLoadPath, buttonLoadBrowse, pictureBoxLoadStatus, labelLoadStatus });
            wizpgLoad.Initialize += wizpgLoad_Initialize;

            pictureBoxRunIcon = new PictureBox { Location = new Point(0, 0), Size = new Size(32, 32) };
            labelRunMessage = new Label { Location = new Point(40, 0), Size = new Size(500, 60) };
            labelAction = new Label { Location = new Point(0, 80), Size = new Size(540, 40) };
            progressBar = new ProgressBar { Location = new Point(0, 125), Size = new Size(540, 23) };
            wizpgExecute.Controls.AddRange(new Control[] { pictureBoxRunIcon, labelRunMessage, labelAction, progressBar });
            wizpgExecute.Initialize += wizpgExecute_Initialize;

            pictureBoxResult = new PictureBox { Location = new Point(0, 0), Size = new Size(32, 32) };
            labelResult = new Label { Location = new Point(40, 0), Size = new Size(500, 200) };
            buttonRepeat = new Button { Location = new Point(40, 210), AutoSize = true };
            buttonRepeat.Click += buttonRepeat_Click;
            wizpgResult.Controls.AddRange(new Control[] { pictureBoxResult, labelResult, buttonRepeat });

            textBoxBatch = new TextBox { Location = new Point(0, 24), Size = new Size(440, 23) };
            textBoxBatch.TextChanged += (sender, e) => wizpgBatch.AllowNext = !string.IsNullOrEmpty(textBoxBatch.Text);
            var buttonBatchBrowse = new Button { Text = _("B&rowse..."), Location = new Point(450, 23), Size = new Size(90, 25) };
            buttonBatchBrowse.Click += buttonBatchBrowse_Click;
            labelCommandLine = new Label { Location = new Point(0, 64), Size = new Size(540, 120) };
            wizpgBatch.Controls.AddRange(new Control[] { new Label { Text = _("Batch &file:"), Location = new Point(0, 4), AutoSize = true }, textBoxBatch, buttonBatchBrowse, labelCommandLine });
            wizpgBatch.Initialize += wizpgBatch_Initialize;
            wizpgBatch.Commit += wizpgBatch_Commit;

            wizpgTask.Commit += wizpgTask_Commit;
            wizardCtrl.Pages.Add(wizpgTask);
            wizardCtrl.Pages.Add(wizpgLoad);
            wizardCtrl.Pages.Add(wizpgExecute);
            wizardCtrl.Pages.Add(wizpgResult);
            wizardCtrl.Pages.Add(wizpgBatch);
            wizardCtrl.Finished += (sender, e) => Close();

            ClientSize = new Size(600, 420);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(wizardCtrl);

            var buttonAbout = new Button { Text = _("&About..."), Location = new Point(12, ClientSize.Height - 34), Size = new Size(85, 25), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            buttonAbout.Click += (sender, e) => OnAppAbout();
            Controls.Add(buttonAbout);
            buttonAbout.BringToFront();
        }

        /// <summary>
        /// Protected so that derived forms can set page routing such as wizpgLoad.NextPage.
        /// </summary>
        protected WizardControl wizardCtrl;
        protected WizardPage wizpgLoad;
        protected WizardPage wizpgExecute;
        protected WizardPage wizpgBatch;
        protected WizardPage wizpgSave;
        private WizardPage wizpgTask;
        private WizardPage wizpgResult;
        private FlowLayoutPanel panelTasks;
        private TextBox textBoxLoadPath;
        private PictureBox pictureBoxLoadStatus;
        private Label labelLoadStatus;
        private PictureBox pictureBoxRunIcon;
        private Label labelRunMessage;
        private Label labelAction;
        private ProgressBar progressBar;
        private PictureBox pictureBoxResult;
        private Label labelResult;
        private Button buttonRepeat;
        private TextBox textBoxBatch;
        private Label labelCommandLine;

        #endregion Components
    }
}
