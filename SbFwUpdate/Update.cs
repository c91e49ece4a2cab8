/*
 * Updates the firmware or bootloader of a device over USB DFU, and reports device discovery to
 * listeners. RunTaskAsync loads the DFU file named by InputPath and then looks for exactly one
 * device already in DFU mode. If there is none, it finds exactly one device on the PC/SC reader
 * path, records its current version, switches it into DFU mode and searches again before
 * uploading. The discovery helpers raise DeviceChanged with a DeviceState made of one action and
 * one severity, and LogDeviceChanged turns these into event log entries. RunTaskAsync, GetFile and
 * the upload path dereference TaskAction, so it must be set before they run.
 */
using ChyWizardLib;
using CommonLib;
using DfuLib;
using SecureBoardDfu;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using SR = Localization.Localization;

namespace SbFwUpdate
{
    internal class Update : WizardSettings
    {
        // Settings

        public string ReaderName { get; set; } = "EVNOZA";
        /// <summary>
        /// 1130 and 418 are also the defaults that SetVendor and SetProduct restore when passed
        /// null; 0xffff in any of these ids acts as a wildcard in IsMonitoredDevice.
        /// </summary>
        public ushort VendorID { get; private set; } = 1130;
        public ushort KbdProductID { get; private set; } = 418;
        /// <summary>
        /// The keyboard and DFU product ids share one default, but GetDfuDevices searches only by
        /// DfuProductID, while IsMonitoredDevice accepts either.
        /// </summary>
        public ushort DfuProductID { get; private set; } = 418;

        // Constructor

        public Update()
        {
            // InputPath starts empty; GetFile loads the DFU file from it and GetLoadArgument
            // passes it on as LoadDFU, so it has to be set before an update runs.
            InputPath = string.Empty;
        }

        // Task handling

        public UpdateTask TaskAction { get; set; } = null;

        public override WizardTask WizardTask
        {
            get { return TaskAction; }
            // The as cast stores null for any WizardTask that is not an UpdateTask.
            set { TaskAction = value as UpdateTask; }
        }

        /// <summary>
        /// UpdateFrom is filled only by GetDfuDeviceAsync from the PC/SC device, and UpdateTo comes
        /// from the loaded file; both only feed the version text of MsgDfuDevice.
        /// </summary>
        public SecureBoardVersion UpdateFrom { get; set; }
        public SecureBoardVersion UpdateTo { get; set; }

        // Task execution

        public override async Task<bool> RunTaskAsync()
        {
            // An invalid task ends the run before any file or device is touched.
            if (!TaskAction.IsValid)
                return NotifyFailure();

            // Non-update tasks end in NotifyFailure with no message.
            if (TaskAction.Update)
            {
                // GetFile reports its own failures, so a null here just returns false.
                var dfu = GetFile();

                if (dfu == null)
                    return false;

                // UpdateTo is set before the device search so that the CanUpdate message raised by
                // GetDfuDevices can name the target version.
                UpdateTo = dfu.Version;

                NotifyAction(SR._("searching for DFU device..."));

                // A device already in DFU mode is used directly; GetDfuDevice returns null when
                // there are none or several.
                var dev = GetDfuDevice();

                if (dev == null)
                {
                    NotifyAction(SR._("searching for device..."));
                    // Fallback: switch a single PC/SC device into DFU mode. If that still yields
                    // no DFU device, dev stays null and UploadFileAsync reports an internal
                    // failure.
                    dev = await GetDfuDeviceAsync();
                }

                try
                {
                    // Exceptions from matching or uploading become a failure notice carrying the
                    // exception message.
                    return await UploadFileAsync(dfu, dev);
                }
                catch (Exception ex)
                {
                    return NotifyFailure(ex.Message);
                }
            }
            else
                return NotifyFailure();
        }

        // Get arguments to reconstruct settings in new process

        protected override string GetTaskArgument()
        {
            return TaskCmdLine<UpdateTask>.CreateArgument("Task", TaskAction);
        }

        protected override string GetLoadArgument()
        {
            return CmdLine.CreateArgument("LoadDFU", InputPath);
        }

        protected override string GetSaveArgument()
        {
            // An empty string means no save argument is passed.
            return string.Empty;
        }

        // Vendor and product IDs setters

        public void SetVendor(ushort? id = null)
        {
            // Passing null restores the default vendor 1130.
            VendorID = id ?? 1130;
        }

        public void SetProduct(ushort? idKbd = null, ushort? idDfu = null)
        {
            // Each id falls back to 418 on its own; for example, SetProduct(0xffff) makes the
            // keyboard id a wildcard and resets the DFU id to 418.
            KbdProductID = idKbd ?? 418;
            DfuProductID = idDfu ?? 418;
        }

        public bool IsMonitoredDevice(ushort idVendor, ushort idProduct)
        {
            // A VendorID of 0xffff matches any vendor; otherwise the vendor must match exactly
            // before the products are looked at.
            if (VendorID != 0xffff && VendorID != idVendor)
                return false;

            // A wildcard in either product id accepts every product of a matching vendor. Example:
            // with VendorID 1130, KbdProductID 0xffff and DfuProductID 418, device 1130/500
            // returns true; with no wildcard, the same device returns false.
            if (KbdProductID == 0xffff || DfuProductID == 0xffff)
                return true;

            if (KbdProductID == idProduct || DfuProductID == idProduct)
                return true;

            return false;
        }

        public void CheckDevices()
        {
            // Each search raises its own DeviceChanged event when it finds one or more devices and
            // raises nothing on an empty result, so NoDevice|Warning (0x25) is raised below only
            // when both searches come back empty.
            try
            {
                // Check for DFU devices first

                if (GetDfuDevices().Length > 0)
                    return;

                // Then check for PC/SC devices

                if (GetPcscDevices().Length > 0)
                    return;

                // No device found

                OnDeviceChanged(DeviceState.NoDevice | DeviceState.Warning,
                    SR._("No SECURE BOARD device found"), MsgNoDevice());
            }
            catch (Exception ex)
            {
                // Any exception from either search is reported as Error, with no action part.
                OnDeviceChanged(DeviceState.Error, SR._("SECURE BOARD device check failed"), ex.Message);
            }
        }

        private string MsgNoDevice()
        {
            // Tasks other than the two update tasks get an empty detail text, and every Msg helper
            // below follows the same pattern.
            if (TaskAction == UpdateTask.UpdateFirmware)
                return SR._("Could not find a SECURE BOARD device for which the firmware can be updated.");
            else if (TaskAction == UpdateTask.UpdateBootloader)
                return SR._("Could not find a SECURE BOARD device for which the bootloader can be updated.");
            else
                return string.Empty;
        }

        private SecureBoardDfuFile GetFile()
        {
            // A non-update task is reported as a failure here, so the caller only has to test the
            // result.
            if (!TaskAction.Update)
                return NotifyFailure<SecureBoardDfuFile>();

            NotifyAction(MsgChecking());

            try
            {
                // Any exception thrown by Load is caught and reported with its message.
                return SecureBoardDfuFile.Load(InputPath);
            }
            catch (Exception ex)
            {
                return NotifyFailure<SecureBoardDfuFile>(ex.Message);
            }
        }

        private string MsgChecking()
        {
            if (TaskAction == UpdateTask.UpdateFirmware)
                return SR._("checking firmware DFU file...");
            else if (TaskAction == UpdateTask.UpdateBootloader)
                return SR._("checking bootloader DFU file...");
            else
                return string.Empty;
        }

        private DfuDevice GetDfuDevice()
        {
            try
            {
                var devs = GetDfuDevices();

                // Exactly one device is required: zero or several give null, and for several
                // GetDfuDevices has already raised the Error event.
                return (devs.Length == 1) ? devs[0] : null;
            }
            catch (Exception ex)
            {
                return NotifyFailure<DfuDevice>(ex.Message);
            }
        }

        private async Task<DfuDevice> GetDfuDeviceAsync()
        {
            // Exactly one PC/SC device is required; otherwise null is returned and the caller goes
            // on with no device.
            var dev = GetPcscDevice();

            if (dev == null)
                return null;

            // The current version is read while the device is still reached through PC/SC, before
            // SetDfuMode switches it; it later shows up as FromVersion in the CanUpdate message.
            if (TaskAction == UpdateTask.UpdateFirmware)
                UpdateFrom = dev.GetFwVersion();
            else if (TaskAction == UpdateTask.UpdateBootloader)
                UpdateFrom = dev.GetBootloaderVersion();
            else
                UpdateFrom = null;

            dev.SetDfuMode();

            // A fixed one-second wait before searching for the device in DFU mode; if it has not
            // appeared by then, GetDfuDevice returns null.
            await Task.Delay(1000);

            return GetDfuDevice();
        }

        private DfuDevice[] GetDfuDevices()
        {
            DfuDevice[] devs = DfuDevice.GetDevices(VendorID, DfuProductID);

            // Several DFU devices raise Error and exactly one raises CanUpdate|Warning (0x21).
            // None raises no event, so CheckDevices can fall through to the PC/SC search.
            if (devs.Length > 1)
            {
                OnDeviceChanged(DeviceState.Error, SR._("More than one DFU device is connected"),
                    MsgManyDfuDevices() + "\n\n" + SR._("Please remove all devices from the computer except the one you want to update."));
            }
            else if (devs.Length == 1)
            {
                OnDeviceChanged(DeviceState.CanUpdate | DeviceState.Warning,
                    SR._("SECURE BOARD device in DFU mode found"), MsgDfuDevice() + "\n\n" +
                    SR._("Do not remove power nor disconnect the device until the update process has finished!") + " " +
                    SR._("Otherwise the device may be damaged."));
            }

            return devs;
        }

        private string MsgManyDfuDevices()
        {
            if (TaskAction == UpdateTask.UpdateFirmware)
                return SR._("Only one SECURE BOARD device in DFU mode may be connected in order to update the firmware.");
            else if (TaskAction == UpdateTask.UpdateBootloader)
                return SR._("Only one SECURE BOARD device in DFU mode may be connected in order to update the bootloader.");
            else
                return string.Empty;
        }

        private string MsgDfuDevice()
        {
            // The chosen template takes FromVersion as {0} and ToVersion as {1}; with both
            // versions null it reads "Ready to update the device firmware.", and for any other
            // task the empty template gives an empty message.
            return string.Format(TaskAction == UpdateTask.UpdateFirmware ? SR._("Ready to update the device firmware{0}{1}.") :
                TaskAction == UpdateTask.UpdateBootloader ? SR._("Ready to update the device bootloader{0}{1}.") : string.Empty,
                FromVersion(), ToVersion());
        }

        private string FromVersion()
        {
            if (UpdateFrom != null)
                return string.Format(SR._(" (V{0})"), UpdateFrom.ToString());

            return string.Empty;
        }

        private string ToVersion()
        {
            if (UpdateTo != null)
                return string.Format(SR._(" to V{0}"), UpdateTo.ToString());

            return string.Empty;
        }

        // PC/SC card reader access

        private PcscDevice GetPcscDevice()
        {
            try
            {
                var devs = GetPcscDevices();

                // As with DFU devices, only a single reader counts; several give null after the
                // MustSelect event.
                return (devs.Length == 1) ? devs[0] : null;
            }
            catch (Exception ex)
            {
                return NotifyFailure<PcscDevice>(ex.Message);
            }
        }

        private PcscDevice[] GetPcscDevices()
        {
            // Readers are found by ReaderName, not by the USB ids.
            PcscDevice[] devs = PcscDevice.GetDevices(ReaderName);

            if (devs.Length == 1)
            {
                // A single device with a card inserted can be switched to DFU mode (NeedDfu);
                // without a card it asks for one (NeedCard). Neither state, nor MustSelect below,
                // carries severity bits, so LogDeviceChanged logs them as Information.
                if (devs[0].IsCardInserted())
                {
                    OnDeviceChanged(DeviceState.NeedDfu,
                        MsgDeviceFound(), MsgNeedDfu());
                }
                else
                {
                    OnDeviceChanged(DeviceState.NeedCard,
                        MsgDeviceFound(), MsgInsertCard());
                }
            }
            else if (devs.Length > 1)
            {
                OnDeviceChanged(DeviceState.MustSelect,
                    SR._("More than one SECURE BOARD device is connected"), MsgSelectDevice());
            }

            return devs;
        }

        private string MsgDeviceFound()
        {
            return SR._("Connected SECURE BOARD device found");
        }

        private string MsgNeedDfu()
        {
            if (TaskAction == UpdateTask.UpdateFirmware)
                return SR._("In order to update the device firmware the device must be set into DFU mode.");
            else if (TaskAction == UpdateTask.UpdateBootloader)
                return SR._("In order to update the device bootloader the device must be set into DFU mode.");
            else
                return string.Empty;
        }

        private string MsgInsertCard()
        {
            // Starts with the NeedDfu text and then adds the card instructions.
            return MsgNeedDfu() + "\n\n" + SR._("To set the DFU mode, a smart card must be inserted into the SECURE BOARD device's card reader.") + " " +
                SR._("It is safe to use any card which is supported by the card reader.") + " " +
                SR._("The card will not be modified during the operation.");
        }

        private string MsgSelectDevice()
        {
            if (TaskAction == UpdateTask.UpdateFirmware)
                return SR._("Please select the SECURE BOARD device for which the firmware is to be updated.");
            else if (TaskAction == UpdateTask.UpdateBootloader)
                return SR._("Please select the SECURE BOARD device for which the bootloader is to be updated.");
            else
                return string.Empty;
        }

        // DFU upload

        public async Task<bool> UploadFileAsync()
        {
            NotifyAction(SR._("searching for DFU device..."));

            try
            {
                // This entry point has no PC/SC fallback: it needs a device already in DFU mode,
                // and a null file or device ends in an internal failure from the private overload.
                return await UploadFileAsync(GetFile(), GetDfuDevice());
            }
            catch (Exception ex)
            {
                return NotifyFailure(ex.Message);
            }
        }

        private async Task<bool> UploadFileAsync(DfuFile dfu, DfuDevice dev)
        {
            // Null inputs or a non-update task are reported as an internal failure naming this
            // method, apart from the user-facing errors.
            if (!TaskAction.Update || (dfu == null) || (dev == null))
                return NotifyInternalFailure(nameof(UploadFileAsync));

            // The file is checked against the device before anything is uploaded.
            if (!dev.Matches(dfu))
                return NotifyFailure(SR._("The selected DFU file does not match the connected SECURE BOARD device."));

            NotifyAction(MsgUploading());

            // Upload progress events are forwarded to NotifyAction with their message and progress
            // value; a handler is added on each call.
            dev.UploadProgress += (object sender, UploadProgressEventArgs e) => { NotifyAction(e.Message, e.Progress); };

            bool success = await dev.UploadAsync(dfu);

            return NotifyResult(success);
        }

        private string MsgUploading()
        {
            if (TaskAction == UpdateTask.UpdateFirmware)
                return SR._("uploading firmware...");
            else if (TaskAction == UpdateTask.UpdateBootloader)
                return SR._("uploading bootloader...");
            else
                return string.Empty;
        }

        protected bool NotifyResult(bool success)
        {
            // The failure text depends only on whether the task is an update task, while the
            // success text is specific to the task.
            if (!success)
                return NotifyFailure(MsgTaskFailed());

            return NotifySuccess(MsgTaskSucceeded());
        }

        private string MsgTaskSucceeded()
        {
            if (TaskAction == UpdateTask.UpdateFirmware)
            {
                return SR._("The new firmware has been loaded successfully into the connected SECURE BOARD device.") + "\n\n" +
                    SR._("To use the device, disconnect and reconnect the SECURE BOARD device to the USB port.") + "\n" +
                    SR._("• In case of an error while flashing the device memory, the device may stay in DFU mode.") + "\n" +
                    SR._("• User certificates may be deleted if they are not compatible with the new firmware.") + "\n" +
                    SR._("• User configuration may be reset to factory default settings if configuration data is not compatible with the new firmware.");
            }
            else if (TaskAction == UpdateTask.UpdateBootloader)
            {
                return SR._("The new bootloader has been loaded successfully into the connected SECURE BOARD device.") + "\n\n" +
                    SR._("To use the device, disconnect and reconnect the SECURE BOARD device to the USB port.") + " " +
                    SR._("After approximately one second the bootloader starts updating, indicated by two blue LEDs turned on and a red LED flashing.") + " " +
                    SR._("Wait until all LEDs are turned off, then reconnect the device to start the new bootloader.") + "\n" +
                    SR._("• In case of an error while flashing the device memory, the device may stay in DFU mode.") + "\n" +
                    SR._("• The old firmware may be deleted. Use the wizard to update the device firmware.");
            }
            else
                return string.Empty;
        }

        private string MsgTaskFailed()
        {
            if (TaskAction.Update)
                return SR._("Could not upload DFU file to device.");
            else
                return SR._("An unsupported task finished with failure.");
        }

        // Event
        public event EventHandler<DeviceChangedEventArgs> DeviceChanged;

        // Raise events

        protected virtual void OnDeviceChanged(DeviceState state,
            string message = null, string extra = null)
        {
            // Both overloads are virtual, so a subclass can intercept every device event.
            OnDeviceChanged(new DeviceChangedEventArgs(state, message, extra));
        }

        protected virtual void OnDeviceChanged(DeviceChangedEventArgs e)
        {
            // Nothing is raised when no one has subscribed.
            DeviceChanged?.Invoke(this, e);
        }

        // Event log handling

        public void LogDeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            if (e is null)
                return;

            // Only the severity nibble chooses the log level. Example: NoDevice|Warning is 0x25,
            // masked to 0x20, giving a Warning entry; NeedCard 0x03 masks to None and is logged as
            // Information. Any other severity value writes nothing.
            switch (e.State & DeviceState.SeverityMask)
            {
            case DeviceState.None:
            case DeviceState.Information:
                // LogEvent is invoked only when set, with the state and message followed by the
                // extra detail on a second line.
                LogEvent?.Invoke(string.Format("Device in state {0}: {1}\n{2}",
                    e.State, e.Message, e.Extra), EventLogEntryType.Information);
                break;

            case DeviceState.Warning:
                LogEvent?.Invoke(string.Format("Device in state {0}: {1}\n{2}",
                    e.State, e.Message, e.Extra), EventLogEntryType.Warning);
                break;

            case DeviceState.Error:
                LogEvent?.Invoke(string.Format("Device in state {0}: {1}\n{2}",
                    e.State, e.Message, e.Extra), EventLogEntryType.Error);
                break;
            }
        }

        // Device changed event arguments
        public class DeviceChangedEventArgs : EventArgs
        {
            public DeviceChangedEventArgs(DeviceState state,
                string message = null, string extra = null)
            {
                State = state;
                Message = message;
                Extra = extra;
            }

            public DeviceState State { get; }
            public string Message { get; }
            public string Extra { get; }
        }

        /// <summary>
        /// Each nibble holds one value, not a set of flags. For example, NeedCard 0x03 equals
        /// CanUpdate|NeedDfu. Combine at most one action and one severity, and test them through
        /// ActionMask and SeverityMask.
        /// </summary>
        [Flags]
        public enum DeviceState
        {
            None            = 0x00,

            // Actions
            CanUpdate       = 0x01,
            NeedDfu         = 0x02,
            NeedCard        = 0x03,
            MustSelect      = 0x04,
            /// <summary>
            /// CheckDevices raises this together with Warning.
            /// </summary>
            NoDevice        = 0x05,
            ActionMask      = 0x0f,

            // Severity
            Information     = 0x10,
            Warning         = 0x20,
            Error           = 0x30,
            SeverityMask    = 0xf0,
        }
    }
}
