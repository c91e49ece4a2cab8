/*
 * A Windows Forms wizard that uploads a firmware or bootloader DFU file to a connected SECURE
 * BOARD reader. The constructor registers both upload tasks, each starting at the file page
 * wizpgLoad. On the device page, each re-check builds a fresh Update snapshot through GetSettings,
 * and its DeviceChanged event drives SetDevicePageState, which sets navigation, text, icon and the
 * reader list. USB and card monitors, created lazily and stopped by CancelMonitoring, post
 * re-checks back to the UI thread with BeginInvoke. The reader confirmed on commit is kept in
 * comboBoxDevices.Tag, and it feeds the reader name and current version into later snapshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

using AeroWizard;

using ChyWizardLib;

using Localization;
using static Localization.Localization;

using SecureBoardDfu;


namespace SbFwUpdate
{
    internal class Wizard : ChyWizardBase
    {
        /// <summary>
        /// Created on the first device-page initialization and set back to null by
        /// CancelDeviceMonitor, so a later MonitorDevice call creates a new one.
        /// </summary>
        private CommonLib.DeviceDetector _deviceDetector;
        /// <summary>
        /// Non-null only while the page waits for a card or for DFU mode; CancelCardMonitor clears
        /// it so the next NeedDfu or NeedCard state starts a new monitor.
        /// </summary>
        private CardMonitor _cardMonitor;


        /// <summary>
        /// Milliseconds to wait after a matching USB arrival or removal before the device page is
        /// re-checked; 50 by default.
        /// </summary>
        public int DeviceSearchDelay { get; set; } = 50;


        #region GUI Initialization

        public Wizard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the main constructor with no default settings.
        /// </summary>
        public Wizard(ChyWizardBase.Flags flags, string recordingTarget = null, CultureInfo culture = null) : this(null, flags, recordingTarget, culture) { }

        /// <summary>
        /// The task definitions need the designer pages to exist, so they follow
        /// InitializeComponent; the form is then translated before the version suffix is appended
        /// to the title.
        /// </summary>
        public Wizard(Update defaults, ChyWizardBase.Flags flags = ChyWizardBase.Flags.None, string recordingTarget = null, CultureInfo culture = null) : base(defaults, flags, recordingTarget, culture)
        {
            InitializeComponent();

            DefineTask(UpdateTask.UpdateFirmware
                , _("Update &Firmware")
                , wizpgLoad
                , ChyWizardBase.ProgressStyle.Marquee
                , _("Upload a firmware DFU file to a connected device."));
            DefineTask(UpdateTask.UpdateBootloader
                , _("Update &Bootloader")
                , wizpgLoad
                , ChyWizardBase.ProgressStyle.Marquee
                , _("Upload a bootloader DFU file to a connected device."));

            Localization.Localization.TranslateForm(this);

            // add version number to title
            Text += " v" + Application.ProductVersion;
        }

        /// <summary>
        /// Reads Tag, not SelectedItem, so it is null until the device page is committed with the
        /// list visible.
        /// </summary>
        private PcscDevice SelectedReader => comboBoxDevices.Tag as PcscDevice;

        /// <summary>
        /// Falls back to the reader name in the default settings when no reader is confirmed or its
        /// name is empty.
        /// </summary>
        private string ReaderSelection => !string.IsNullOrEmpty(SelectedReader?.Name) ? SelectedReader.Name : (Defaults as Update)?.ReaderName;

        /// <summary>
        /// Picks the firmware or bootloader version of the confirmed reader to match the task; null
        /// when no reader is confirmed or the task is neither.
        /// </summary>
        private SecureBoardDfu.SecureBoardVersion CurrentVersion
        {
            get
            {
                if (Mode == UpdateTask.UpdateFirmware)
                {
                    return SelectedReader?.FirmwareVersion;
                }
                if (Mode == UpdateTask.UpdateBootloader)
                {
                    return SelectedReader?.BootloaderVersion;
                }
                return null;
            }
        }

        #endregion GUI Initialization


        #region Page: Wait for SECURE BOARD Device

        /// <summary>
        /// Starts USB monitoring, then runs the first check, which sets the page state.
        /// </summary>
        private void wizpgDevice_Initialize(object sender, WizardPageInitEventArgs e)
        {
            MonitorDevice();
            ValidateDevicePage();
            IsRestarting = false;
        }

        /// <summary>
        /// Going back stops both monitors, forgets the confirmed reader and restores the default
        /// Next text.
        /// </summary>
        private void wizpgDevice_Rollback(object sender, WizardPageConfirmEventArgs e)
        {
            CancelMonitoring();

            comboBoxDevices.Tag = null;

            NextButtonText = null;
        }

        /// <summary>
        /// NextPage was set by SetDevicePageState, and its value chooses the branch: null (NeedDfu)
        /// switches the reader to DFU mode and stays on the page; the page itself (MustSelect)
        /// confirms the chosen reader and re-checks; anything else (CanUpdate) stops monitoring and
        /// moves on.
        /// </summary>
        private void wizpgDevice_Commit(object sender, WizardPageConfirmEventArgs e)
        {
            NextButtonText = null;
            // A hidden list leaves Tag null, so ReaderSelection then uses the default reader name.
            comboBoxDevices.Tag = comboBoxDevices.Visible ? comboBoxDevices.SelectedItem : null;

            if (wizpgDevice.NextPage == null)
            {
                // Verbindung bestätigt, DFU-Modus erzwingen
                SelectedReader?.GetVersions();
                SelectedReader?.SetDfuMode();

                // Next stays disabled until a monitor event triggers a re-check that reports the
                // new state.
                wizpgDevice.AllowNext = false;
                e.Cancel = true;
            }
            else if (wizpgDevice.NextPage == wizpgDevice)
            {
                // Posted rather than called, so the re-check runs after this cancelled commit has
                // returned, now with the confirmed reader in Tag.
                wizpgDevice.BeginInvoke(new Action(ValidateDevicePage));
                e.Cancel = true;
            }
            else
            {
                CancelMonitoring();
            }
        }

        /// <summary>
        /// Clears the confirmed reader and returns the page to its empty None state.
        /// </summary>
        private void ResetDevicePage()
        {
            comboBoxDevices.Tag = null;

            SetDevicePageState(SbFwUpdate.Update.DeviceState.None);
        }

        /// <summary>
        /// A null snapshot (GetSettings caught an exception) leaves the page unchanged. Because
        /// each call builds a new Update, the handler is attached only to that snapshot.
        /// </summary>
        private void ValidateDevicePage()
        {
            if (!(GetSettings() is Update settings))
            {
                return;
            }

            settings.DeviceChanged += (sender, e) => SetDevicePageState(e.State, e.Message, e.Extra);

            settings.CheckDevices();
        }

        /// <summary>
        /// The state carries action bits and severity bits, split by the two masks; for example
        /// NeedCard with Warning shows the reader list disabled, keeps Next off and shows the
        /// warning icon. message goes to the page header and extra to the detail label.
        /// </summary>
        private void SetDevicePageState(Update.DeviceState state, string message = null, string extra = null)
        {
            switch (state & SbFwUpdate.Update.DeviceState.ActionMask)
            {
            case SbFwUpdate.Update.DeviceState.None:
                UpdateReaders();

                // No NextPage, so Commit cannot be reached through this state.
                wizpgDevice.NextPage = null;
                wizpgDevice.AllowNext = false;
                labelContinueMsg.Text = string.Empty;
                break;
            case SbFwUpdate.Update.DeviceState.CanUpdate:
                UpdateReaders();

                // The Next button becomes Upload and leads straight to the execution page.
                NextButtonText = _("&Upload");
                wizpgDevice.NextPage = wizpgExecute;
                wizpgDevice.AllowNext = true;
                labelContinueMsg.Text = _("Click Upload to continue or Cancel to exit.");
                break;
            case SbFwUpdate.Update.DeviceState.NeedDfu:
                // The list is shown but locked to the reader being switched; a null NextPage sends
                // Commit into its DFU branch.
                UpdateReaders(false);

                NextButtonText = null;
                wizpgDevice.NextPage = null;
                wizpgDevice.AllowNext = true;
                labelContinueMsg.Text = _("Click Next to continue or Cancel to exit.");
                MonitorCard();
                break;
            case SbFwUpdate.Update.DeviceState.NeedCard:
                UpdateReaders(false);

                NextButtonText = null;
                wizpgDevice.AllowNext = false;
                labelContinueMsg.Text = _("Please insert a readable card into the SECURE BOARD device's card reader.");
                MonitorCard();
                break;
            case SbFwUpdate.Update.DeviceState.MustSelect:
                // The list is enabled, and NextPage points back to this page so Commit only
                // confirms the choice.
                UpdateReaders(true);

                NextButtonText = null;
                wizpgDevice.NextPage = wizpgDevice;
                wizpgDevice.AllowNext = true;
                labelContinueMsg.Text = _("Click Next to continue or Cancel to exit.");
                break;
            case SbFwUpdate.Update.DeviceState.NoDevice:
                UpdateReaders();

                wizpgDevice.AllowNext = false;
                labelContinueMsg.Text = _("Please connect the SECURE BOARD device you want to update to the computer.");
                break;
            }

            wizpgDevice.Text = message;
            labelDeviceMsg.Text = extra;

            // None and Information both clear the icon.
            switch (state & SbFwUpdate.Update.DeviceState.SeverityMask)
            {
            case SbFwUpdate.Update.DeviceState.None:
            case SbFwUpdate.Update.DeviceState.Information:
                SetDeviceSeverity();
                break;
            case SbFwUpdate.Update.DeviceState.Warning:
                SetDeviceSeverity(CommonLib.Properties.Resources.Warning_32);
                break;
            case SbFwUpdate.Update.DeviceState.Error:
                SetDeviceSeverity(CommonLib.Properties.Resources.Failed_32);
                break;
            }
        }

        /// <summary>
        /// null hides the reader list; true or false shows it refilled, with selection enabled or
        /// disabled. The current choice is matched by exact name: with readers A and B, "B" selects
        /// index 1, an unknown name falls back to index 0, and an empty list gives -1.
        /// </summary>
        private void UpdateReaders(bool? enableSelection = null)
        {
            if (!enableSelection.HasValue)
            {
                labelDevices.Visible = false;
                comboBoxDevices.Visible = false;
                return;
            }

            labelDevices.Visible = true;
            comboBoxDevices.Visible = true;

            string selectReader = ReaderSelection;

            comboBoxDevices.Items.Clear();
            comboBoxDevices.Items.AddRange(PcscDevice.GetDevices(selectReader));
            int index = comboBoxDevices.FindStringExact(selectReader);

            comboBoxDevices.SelectedIndex = index >= 0 ? index :
                comboBoxDevices.Items.Count > 0 ? 0 : -1;

            comboBoxDevices.Enabled = enableSelection.Value;
        }

        /// <summary>
        /// The old image is disposed only when a different one replaces it, so an image is never
        /// disposed while it is still being set.
        /// </summary>
        private void SetDeviceSeverity(Image image = null)
        {
            if (!ReferenceEquals(pictureBoxDeviceMsg.Image, image))
            {
                pictureBoxDeviceMsg.Image?.Dispose();
                pictureBoxDeviceMsg.Image = image;
            }
        }

        /// <summary>
        /// Handlers are attached once, when the detector is created.
        /// </summary>
        private void MonitorDevice()
        {
            if (_deviceDetector == null)
            {
                _deviceDetector = CommonLib.DeviceDetector.Monitor();
                _deviceDetector.Attached += (sender, e) => HandleDeviceEvent(e);
                _deviceDetector.Detached += (sender, e) => HandleDeviceEvent(e);
            }
        }

        /// <summary>
        /// The regex pulls the hex vendor and product IDs from a USB device path, so
        /// "\USB#VID_1234&amp;PID_ABCD#" yields 0x1234 and 0xABCD. Non-USB paths and devices the
        /// default settings do not monitor are ignored.
        /// </summary>
        private void HandleDeviceEvent(CommonLib.MonitorDeviceEventArgs e)
        {
            // match vid and pid of USB device path
            Match m = Regex.Match(e.Name, @"\\USB#VID_([0-9a-fA-F]+)&PID_([0-9a-fA-F]+)#", RegexOptions.IgnoreCase);

            if (m.Success && (Defaults as Update)?.IsMonitoredDevice(ushort.Parse(m.Groups[1].Value, NumberStyles.HexNumber), ushort.Parse(m.Groups[2].Value, NumberStyles.HexNumber)) == true)
            {
                // wait a moment before updating
                Task.Delay(DeviceSearchDelay).ContinueWith(_ =>
                {
                    return wizpgDevice.BeginInvoke(new Action(ValidateDevicePage));
                });
            }
        }

        /// <summary>
        /// The detector is cancelled before it is disposed.
        /// </summary>
        private void CancelDeviceMonitor()
        {
            _deviceDetector?.Cancel();
            _deviceDetector?.Dispose();
            _deviceDetector = null;
        }

        /// <summary>
        /// Watches the reader selected when the monitor is created; a later change of selection
        /// does not rebind it.
        /// </summary>
        private void MonitorCard()
        {
            // must be called by UI thread
            if (_cardMonitor == null)
            {
                _cardMonitor = CardMonitor.Monitor((comboBoxDevices.SelectedItem as PcscDevice)?.Name);
                _cardMonitor.Attached += (sender, e) =>
                {
                    wizpgDevice.BeginInvoke(new Action(ValidateDevicePage));
                };
                _cardMonitor.Detached += (sender, e) =>
                {
                    wizpgDevice.BeginInvoke(new Action(ValidateDevicePage));
                };
                // On error the page shows a failure state, and the monitor is dropped so a later
                // NeedDfu or NeedCard state can start a new one.
                _cardMonitor.Error += (sender, e) =>
                {
                    wizpgDevice.BeginInvoke(new Action(() =>
                    {
                        SetDevicePageState(SbFwUpdate.Update.DeviceState.Error, _("Wait for smart card insertion failed"), e.Message);
                        CancelCardMonitor();
                    }));
                };
            }
        }

        private void CancelCardMonitor()
        {
            _cardMonitor?.Cancel();
            _cardMonitor?.Dispose();
            _cardMonitor = null;
        }

        #endregion Page: Wait for SECURE BOARD Device


        /// <summary>
        /// Stops both local monitors before the base class stops its own.
        /// </summary>
        protected override void CancelMonitoring()
        {
            CancelCardMonitor();
            CancelDeviceMonitor();

            base.CancelMonitoring();
        }

        /// <summary>
        /// Builds the current snapshot; any exception in building it returns null, which
        /// ValidateDevicePage treats as nothing to check. AllowSelect defaults to true without
        /// default settings.
        /// </summary>
        protected override WizardSettings GetSettings()
        {
            try
            {
                return new Update
                {
                    TaskAction = Mode as UpdateTask ?? UpdateTask.None,

                    AllowSelect = Defaults?.AllowSelect ?? true,

                    ReaderName = ReaderSelection,
                    UpdateFrom = CurrentVersion,
                    UpdateTo = (InputFile as SecureBoardDfu.SecureBoardDfuFile)?.Version,
                    InputPath = InputFilePath,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected override void OnAppAbout()
        {
            new CommonLib.AboutBox(Program.Copyright, Culture).ShowDialog();
        }

        /// <summary>
        /// Base pages are reset first, then the device page.
        /// </summary>
        protected override void ResetWizardPages()
        {
            base.ResetWizardPages();

            ResetDevicePage();
        }

        /// <summary>
        /// The device page is cleared before the base restart logic runs.
        /// </summary>
        protected override void OnWizardRestarting()
        {
            ResetDevicePage();

            base.OnWizardRestarting();
        }

        /// <summary>
        /// In recording mode the load page leads to the batch page, skipping device detection.
        /// </summary>
        protected override void InitLoadPathPage()
        {
            if (Mode == UpdateTask.UpdateFirmware)
            {
                LoadPathTitle = _("Select Firmware DFU File");
            }
            else if (Mode == UpdateTask.UpdateBootloader)
            {
                LoadPathTitle = _("Select Bootloader DFU File");
            }

            wizpgLoad.NextPage = RecordingMode ? wizpgBatch : wizpgDevice;
        }

        protected override string GetInputFileFilter(out string defaultExt)
        {
            defaultExt = "dfu";
            return _("DFU files (*.dfu)|*.dfu|All files (*.*)|*.*");
        }

        /// <summary>
        /// An unknown file type is accepted with a warning; a firmware or bootloader type must
        /// match the task; any other type is rejected. A missing file clears the status and is
        /// rejected, and any other load error is rejected with an error icon.
        /// </summary>
        protected override bool ValidateInputFile(string path, out CommonLib.IFile file)
        {
            try
            {
                SecureBoardDfuFile dfu = SecureBoardDfuFile.Load(path);
                file = dfu;

                switch (dfu.Type)
                {
                case SecureBoardDfuFile.FileType.None:
                    SetInputFileStatus(_("The wizard cannot determine the type of the selected DFU file. Make sure that the file is valid for the selected task!"), CommonLib.Properties.Resources.Warning_32);
                    return true;

                case SecureBoardDfuFile.FileType.Firmware:
                case SecureBoardDfuFile.FileType.Bootloader:
                    return ValidateInputFileMode(dfu.Type);

                default:
                    SetInputFileStatus(_("The selected file is not a valid SECURE BOARD DFU file."), CommonLib.Properties.Resources.Failed_32);
                    return false;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                SetInputFileStatus();
            }
            catch (Exception)
            {
                SetInputFileStatus(_("The selected file is not a valid DFU file for a SECURE BOARD device."), CommonLib.Properties.Resources.Failed_32);
            }

            file = null;
            return false;
        }

        /// <summary>
        /// Returns true only when the file type matches the current task; with no task the status
        /// is cleared and the file is rejected.
        /// </summary>
        private bool ValidateInputFileMode(SecureBoardDfuFile.FileType fileType)
        {
            if (Mode == UpdateTask.UpdateFirmware)
            {
                if (fileType != SecureBoardDfuFile.FileType.Firmware)
                {
                    SetInputFileStatus(_("The selected file is not a SECURE BOARD firmware file."), CommonLib.Properties.Resources.Failed_32);
                    return false;
                }
            }
            else if (Mode == UpdateTask.UpdateBootloader)
            {
                if (fileType != SecureBoardDfuFile.FileType.Bootloader)
                {
                    SetInputFileStatus(_("The selected file is not a SECURE BOARD bootloader file."), CommonLib.Properties.Resources.Failed_32);
                    return false;
                }
            }
            else
            {
                SetInputFileStatus();
                return false;
            }

            SetInputFileStatus();
            return true;
        }

        protected override void InitRunTaskPage()
        {
            RunTaskTitle = Mode == UpdateTask.UpdateFirmware ? _("Uploading Device Firmware...") :
                Mode == UpdateTask.UpdateBootloader ? _("Uploading Bootloader Firmware...") : null;
            // Update tasks show a warning not to disconnect the device; others show no message or
            // icon.
            if ((Mode as UpdateTask).Update)
            {
                RunTaskMessage = _("Do not remove power nor disconnect the device until the update process has finished!") + " " +
                    _("Otherwise the device may be damaged.");
                RunTaskIcon = MessageBoxIcon.Exclamation;
            }
            else
            {
                RunTaskMessage = null;
                RunTaskIcon = MessageBoxIcon.None;
            }

            // Caption for repeating the upload on another device.
            RepeatTaskCaption = _("&Upload the DFU file to another device");
        }


        #region Windows Forms Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Releases designer components before the base form is disposed.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Wizard));
            this.wizpgDevice = new AeroWizard.WizardPage();
            this.pictureBoxDeviceMsg = new System.Windows.Forms.PictureBox();
            this.labelContinueMsg = new System.Windows.Forms.Label();
            this.comboBoxDevices = new System.Windows.Forms.ComboBox();
            this.labelDevices = new System.Windows.Forms.Label();
            this.labelDeviceMsg = new System.Windows.Forms.Label();
            this.wizpgDummy = new AeroWizard.WizardPage();
            ((System.ComponentModel.ISupportInitialize)(this.wizardCtrl)).BeginInit();
            this.wizpgExecute.SuspendLayout();
            this.wizpgBatch.SuspendLayout();
            this.wizpgDevice.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDeviceMsg)).BeginInit();
            this.SuspendLayout();
            // 
            // wizardCtrl
            // 
            resources.ApplyResources(this.wizardCtrl, "wizardCtrl");
            this.wizardCtrl.Pages.Add(this.wizpgDevice);
            this.wizardCtrl.Pages.Add(this.wizpgDummy);
            // 
            // wizpgSave
            // 
            resources.ApplyResources(this.wizpgSave, "wizpgSave");
            // 
            // wizpgDevice
            // 
            this.wizpgDevice.Controls.Add(this.pictureBoxDeviceMsg);
            this.wizpgDevice.Controls.Add(this.labelContinueMsg);
            this.wizpgDevice.Controls.Add(this.comboBoxDevices);
            this.wizpgDevice.Controls.Add(this.labelDevices);
            this.wizpgDevice.Controls.Add(this.labelDeviceMsg);
            this.wizpgDevice.Name = "wizpgDevice";
            resources.ApplyResources(this.wizpgDevice, "wizpgDevice");
            this.wizpgDevice.Commit += new System.EventHandler<AeroWizard.WizardPageConfirmEventArgs>(this.wizpgDevice_Commit);
            this.wizpgDevice.Initialize += new System.EventHandler<AeroWizard.WizardPageInitEventArgs>(this.wizpgDevice_Initialize);
            this.wizpgDevice.Rollback += new System.EventHandler<AeroWizard.WizardPageConfirmEventArgs>(this.wizpgDevice_Rollback);
            // 
            // pictureBoxDeviceMsg
            // 
            resources.ApplyResources(this.pictureBoxDeviceMsg, "pictureBoxDeviceMsg");
            this.pictureBoxDeviceMsg.Name = "pictureBoxDeviceMsg";
            this.pictureBoxDeviceMsg.TabStop = false;
            // 
            // labelContinueMsg
            // 
            resources.ApplyResources(this.labelContinueMsg, "labelContinueMsg");
            this.labelContinueMsg.Name = "labelContinueMsg";
            // 
            // comboBoxDevices
            // 
            this.comboBoxDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDevices.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxDevices, "comboBoxDevices");
            this.comboBoxDevices.Name = "comboBoxDevices";
            // 
            // labelDevices
            // 
            resources.ApplyResources(this.labelDevices, "labelDevices");
            this.labelDevices.Name = "labelDevices";
            // 
            // labelDeviceMsg
            // 
            resources.ApplyResources(this.labelDeviceMsg, "labelDeviceMsg");
            this.labelDeviceMsg.Name = "labelDeviceMsg";
            // 
            // wizpgDummy
            // 
            resources.ApplyResources(this.wizpgDummy, "wizpgDummy");
            this.wizpgDummy.Name = "wizpgDummy";
            // 
            // Wizard
            // 
            resources.ApplyResources(this, "$this");
            this.Name = "Wizard";
            ((System.ComponentModel.ISupportInitialize)(this.wizardCtrl)).EndInit();
            this.wizpgExecute.ResumeLayout(false);
            this.wizpgExecute.PerformLayout();
            this.wizpgBatch.ResumeLayout(false);
            this.wizpgBatch.PerformLayout();
            this.wizpgDevice.ResumeLayout(false);
            this.wizpgDevice.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDeviceMsg)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        private AeroWizard.WizardPage wizpgDevice;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelContinueMsg;
        /// <summary>
        /// Its Tag holds the reader confirmed on the device page, separate from the current list
        /// selection.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.Label labelDevices;
        private System.Windows.Forms.Label labelDeviceMsg;
        /// <summary>
        /// The image shown here is owned by SetDeviceSeverity, which disposes it when it is
        /// replaced.
        /// </summary>
        private System.Windows.Forms.PictureBox pictureBoxDeviceMsg;
        private AeroWizard.WizardPage wizpgDummy;
    }
}
