/*
 * Shows a modal dialog that compares the calorimeter's flash-memory calibration data with the
 * device-file data and lets the user copy one over the other. CheckFlashTransfer opens it at once.
 * InitiateFlashBackgroundCheck instead starts a FlashBackgroundChecker, which fetches the flash
 * state on one timer and opens the dialog from another once the control form is shown. Both paths
 * skip the check unless the core is embedded, the user level is at least Expert and the device
 * allows advanced settings changes. While shown, the form refreshes both text views and the
 * recommendation when the device's upload and download events fire. Transfers run on a ThreadEx
 * worker, and the IsWorking flag disables the transfer buttons until the worker finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.UI;
using System.ComponentModel;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
    public class FlashTransferForm :System.Windows.Forms.Form, IDisplayStateListener
	{
		private System.Windows.Forms.Label labelSummary;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonUploadToFlash;
        private System.Windows.Forms.Button buttonDownloadFromFlash;
        private System.Windows.Forms.TextBox editFlashContents;
        private System.Windows.Forms.TextBox editDeviceFileContents;
        private System.Windows.Forms.Button buttonIgnore;
        private System.Windows.Forms.Button buttonClose;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        private TAM3CalorimeterDevice device;
        /// <summary>
        /// Recommendation and state that set the button captions, the summary and the confirmation
        /// prompts. UpdateRecommendation() replaces it after each transfer event, so later clicks
        /// prompt against the new recommendation.
        /// </summary>
        private FlashInfo flashInfo;
        /// <summary>
        /// Set once by HideReminder, so the layout shrink is applied at most once per form.
        /// </summary>
        private bool isReminderHidden;
        /// <summary>
        /// True while a ThreadEx upload or download is running. It is written from both the UI
        /// thread and the worker, in each case through IsWorking.
        /// </summary>
        private bool isWorking;

        /// <summary>
        /// With showReminderChoice false, the "don't remind me again" button is removed at once.
        /// InitializeComponent must run before UpdateRecommendation and HideReminder, because both
        /// of them use controls it creates.
        /// </summary>
        public FlashTransferForm(TAM3CalorimeterDevice device, FlashInfo flashInfo, bool showReminderChoice)
        {
            this.device = device;
            this.flashInfo = flashInfo;

            DisplayStateTracker.TrackForm(this);
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            UpdateRecommendation(flashInfo);

            if (!showReminderChoice)
            {
                HideReminder();
            }
        }

        /// <summary>
        /// Drops the ignore button and moves the close button into its slot. The form shrinks by
        /// the freed space, and the button is renamed from "Remind me later" to "Close".
        /// </summary>
        private void HideReminder()
        {
            if (isReminderHidden)
            {
                return;
            }

            isReminderHidden = true;

            // With the designer layout, buttonClose spans 438 to 461 and buttonIgnore 408 to 431.
            // So diff is 461 - 431 = 30, and the form loses 30 pixels of height.
            int oldBottom = buttonClose.Bottom;
            buttonClose.Bounds = buttonIgnore.Bounds;
            int newBottom = buttonClose.Bottom;
            int diff = oldBottom - newBottom;
            this.Height -= diff;

            this.Controls.Remove(buttonIgnore);

            // Rename.
            buttonClose.Text = "Close";
        }

        /// <summary>
        /// Maps the flash state to the text for labelSummary. Only IncompatibleFormat also looks at
        /// the transfer recommendation. FlashEmpty, and any state not listed, yields the empty
        /// string.
        /// </summary>
        internal static string GetFlashCalibrationDataSummary(TAM3CalorimeterDevice device, FlashInfo flashInfo)
        {
            string s = "";
            // Not very elegant solution but it should do for now.
            switch (flashInfo.State)
            {
                case FlashState.ConflictUndetermined:
                    s = "Flash contents and device-file contents do not match, and it's not readily apparent which one is more relevant";
                    break;
                case FlashState.DeviceFileAltered:
                    s = "The device-file calibration data appears to have changed since it was uploaded to the flash memory. It is recommended to write its contents to flash.";
                    break;
                case FlashState.DeviceFileEmpty:
                    s = "The flash memory appears to contain valid calibration data, while the device-file does not. It is recommended to download the contents of the flash to the device-file.";
                    break;
                case FlashState.DeviceFilePreferred:
                    s = "Flash contents and device-file contents do not match, and it's not readily apparent which one is more relevant";
                    break;
                case FlashState.FlashCorrupt:
                    s = "The contents of the flash memory could not be parsed. If calibration data has never been uploaded, it is recommended that you do so now.";
                    break;
                case FlashState.IncompatibleFormat:
                    if (flashInfo.TransferRecommendation == FlashTransferRecommendation.PreferFlash)
                    {
                        s = "The contents of the flash memory was written by an older version of TAM Assistant which did not include calibration data version tracking information. It appears, however, that the device file does not contain a full calibration. It is recommended that you download the calibration data from the flash memory";
                    }
                    else
                    {
                        s = "The contents of the flash memory was written by an older version of TAM Assistant which did not include calibration data version tracking information.";
                    }
                    break;
                case FlashState.Ok:
                    s = "Flash contents and device-file contents agree. No need to do anything";
                    break;
                case FlashState.FlashEmpty:
                    // Nothing to say, so don't do anything.
                    break;
            }
            return s;
        }



        #region IDisplayStateListener Members

        /// <summary>
        /// Subscribes the two transfer-completion handlers through AddMainThread. It then fills the
        /// text views and refreshes the captions from the stored flashInfo. Errors are passed to
        /// DeviceExceptionManager instead of escaping.
        /// </summary>
        public void OnShow()
        {
            try
            {
                device.DownloadedCalibrationDataFromFlash.AddMainThread(new FlashLoadEventHandler(device_DownloadedCalibrationDataFromFlash));
                device.UploadedCalibrationDataToFlash.AddMainThread(new FlashLoadEventHandler(device_UploadedCalibrationDataToFlash));
                UpdateViews();
                UpdateRecommendation(flashInfo);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnShowFailed(ex);
            }
        }

        /// <summary>
        /// Undoes the subscriptions made in OnShow, passing new delegate instances that wrap the
        /// same handler methods.
        /// </summary>
        public void OnHide()
        {
            try
            {
                device.DownloadedCalibrationDataFromFlash.Remove(new FlashLoadEventHandler(device_DownloadedCalibrationDataFromFlash));
                device.UploadedCalibrationDataToFlash.Remove(new FlashLoadEventHandler(device_UploadedCalibrationDataToFlash));
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnHideFailed(ex);
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds the two button captions and the summary, replacing the designer defaults.
        /// Example: PreferDeviceFile gives "Upload to flash (recommended)" and "Download from flash
        /// (discouraged)", and PreferFlash swaps the suffixes. Any other recommendation, such as
        /// Ambiguous, leaves both captions plain.
        /// </summary>
        private void UpdateRecommendation(FlashInfo flashInfo)
        {
            string uploadRecommendation = "Upload to flash";
            string downloadRecommendation = "Download from flash";
            if (flashInfo.TransferRecommendation == FlashTransferRecommendation.PreferDeviceFile)
            {
                uploadRecommendation += " (recommended)";
                downloadRecommendation += " (discouraged)";
            }
            if (flashInfo.TransferRecommendation == FlashTransferRecommendation.PreferFlash)
            {
                downloadRecommendation += " (recommended)";
                uploadRecommendation += " (discouraged)";
            }
            buttonDownloadFromFlash.Text = downloadRecommendation;
            buttonUploadToFlash.Text = uploadRecommendation;

            string summary = GetFlashCalibrationDataSummary(device, flashInfo);

            this.labelSummary.Text = summary;
        }

        /// <summary>
        /// Re-reads the flash info from the device and refreshes the captions and summary. It
        /// overwrites the flashInfo field, so the click handlers then use the fresh recommendation.
        /// </summary>
        private void UpdateRecommendation()
        {
            try
            {
                flashInfo = device.GetFlashInfo(false);
                UpdateRecommendation(flashInfo);
                // Once the two copies agree, the close button becomes a plain "Close". Repeat
                // calls are harmless because of HideReminder's guard.
                if (flashInfo.State == FlashState.Ok)
                {
                    HideReminder();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        /// <summary>
        /// Fills both read-only text boxes: the current flash contents, and what would be written
        /// to flash from the device file. The work runs inside a LengthyOperation scope on this
        /// form, and the using block ends that scope even when a read fails.
        /// </summary>
        private void UpdateViews()
        {
            using (LengthyOperation.Begin(this))
            {
                try
                {

                    string flashContents = device.GetFlashStringRep();
                    editFlashContents.Text = flashContents;

                    string isContents = device.GetWouldBeFlashStringRep();
                    editDeviceFileContents.Text = isContents;

                }
                catch (Exception ex)
                {
                    DeviceExceptionManager.UpdateFailed(ex);
                }

            }
        }


        /// <summary>
        /// Both transfer events trigger the same refresh: the text views first, then a fresh
        /// flash-info read.
        /// </summary>
        private void device_DownloadedCalibrationDataFromFlash(object sender, FlashLoadEventArgs e)
        {
            UpdateViews();
            UpdateRecommendation();
        }

        /// <summary>
        /// Same refresh as for downloads.
        /// </summary>
        private void device_UploadedCalibrationDataToFlash(object sender, FlashLoadEventArgs e)
        {
            UpdateViews();
            UpdateRecommendation();
        }

        /// <summary>
        /// Synchronous check that opens the dialog modally when the flash needs attention. The
        /// LengthyOperation is begun only when a window is given. It covers just the eligibility
        /// checks and the GetFlashInfo call, and the finally block ends it on every early return,
        /// so the dialog itself is shown after the operation is over.
        /// </summary>
        internal static void CheckFlashTransfer(TAM3CalorimeterDevice device, IWin32Window topLevelWindow)
        {
            FlashInfo flashInfo;
            LengthyOperation operation = null;
            if (topLevelWindow != null)
            {
                operation = LengthyOperation.Begin(topLevelWindow);
            }
            try
            {
                // Each early return means no dialog: the core is not embedded, the user is below
                // Expert, the device refuses advanced settings, or the flash state is Ok or
                // FlashEmpty.
                if (!LabAssistantCore.IsEmbedded)
                {
                    return;
                }

                if (LabAssistantSettings.UserLevel < UserLevel.Expert)
                {
                    return;
                }

                if (!device.CanChangeAdvancedSettings())
                {
                    return;
                }

                flashInfo = device.GetFlashInfo(true);

                if (flashInfo.State == FlashState.Ok)
                {
                    return;
                }

                if (flashInfo.State == FlashState.FlashEmpty)
                {
                    return;
                }
            }
            finally
            {
                if (operation != null)
                {
                    operation.End();
                }
            }


            // Reached only when every check passed, so flashInfo is assigned here. The dialog is
            // shown without an owner and disposed when it closes.
            using (FlashTransferForm form = new FlashTransferForm(device, flashInfo, true))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Uses the same eligibility gates as CheckFlashTransfer. The flash read and the dialog are
        /// deferred to a FlashBackgroundChecker, whose Start only creates timers, so this method
        /// returns at once.
        /// </summary>
        internal static void InitiateFlashBackgroundCheck(TAM3CalorimeterDevice device, TAM3CalorimeterControlForm controlForm)
        {
            if (!LabAssistantCore.IsEmbedded)
            {
                return;
            }

            if (LabAssistantSettings.UserLevel < UserLevel.Expert)
            {
                return;
            }

            if (!device.CanChangeAdvancedSettings())
            {
                return;
            }

            FlashBackgroundChecker checker = new FlashBackgroundChecker(device, controlForm);
            checker.Start();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelSummary = new System.Windows.Forms.Label();
            this.buttonUploadToFlash = new System.Windows.Forms.Button();
            this.buttonDownloadFromFlash = new System.Windows.Forms.Button();
            this.editFlashContents = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.editDeviceFileContents = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonIgnore = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelSummary
            // 
            this.labelSummary.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.labelSummary.Location = new System.Drawing.Point(12, 12);
            this.labelSummary.Name = "labelSummary";
            this.labelSummary.Size = new System.Drawing.Size(550, 28);
            this.labelSummary.TabIndex = 9;
            this.labelSummary.Text = "label1";
            // 
            // buttonUploadToFlash
            // 
            this.buttonUploadToFlash.Location = new System.Drawing.Point(12, 350);
            this.buttonUploadToFlash.Name = "buttonUploadToFlash";
            this.buttonUploadToFlash.Size = new System.Drawing.Size(232, 23);
            this.buttonUploadToFlash.TabIndex = 4;
            this.buttonUploadToFlash.Text = "Upload to flash (recommended)";
            this.buttonUploadToFlash.Click += new System.EventHandler(this.buttonUploadToFlash_Click);
            // 
            // buttonDownloadFromFlash
            // 
            this.buttonDownloadFromFlash.Location = new System.Drawing.Point(12, 378);
            this.buttonDownloadFromFlash.Name = "buttonDownloadFromFlash";
            this.buttonDownloadFromFlash.Size = new System.Drawing.Size(232, 23);
            this.buttonDownloadFromFlash.TabIndex = 3;
            this.buttonDownloadFromFlash.Text = "Download from flash (not recommended)";
            this.buttonDownloadFromFlash.Click += new System.EventHandler(this.buttonDownloadFromFlash_Click);
            // 
            // editFlashContents
            // 
            this.editFlashContents.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.editFlashContents.Location = new System.Drawing.Point(26, 70);
            this.editFlashContents.Multiline = true;
            this.editFlashContents.Name = "editFlashContents";
            this.editFlashContents.ReadOnly = true;
            this.editFlashContents.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.editFlashContents.Size = new System.Drawing.Size(540, 122);
            this.editFlashContents.TabIndex = 7;
            this.editFlashContents.Text = "textBox1";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 52);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 20);
            this.label1.TabIndex = 8;
            this.label1.Text = "Contents of flash:";
            // 
            // editDeviceFileContents
            // 
            this.editDeviceFileContents.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.editDeviceFileContents.Location = new System.Drawing.Point(26, 218);
            this.editDeviceFileContents.Multiline = true;
            this.editDeviceFileContents.Name = "editDeviceFileContents";
            this.editDeviceFileContents.ReadOnly = true;
            this.editDeviceFileContents.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.editDeviceFileContents.Size = new System.Drawing.Size(540, 122);
            this.editDeviceFileContents.TabIndex = 5;
            this.editDeviceFileContents.Text = "textBox2";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 200);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(158, 20);
            this.label2.TabIndex = 6;
            this.label2.Text = "Contents of device-file:";
            // 
            // buttonIgnore
            // 
            this.buttonIgnore.Location = new System.Drawing.Point(12, 408);
            this.buttonIgnore.Name = "buttonIgnore";
            this.buttonIgnore.Size = new System.Drawing.Size(232, 23);
            this.buttonIgnore.TabIndex = 2;
            this.buttonIgnore.Text = "Close, and don\'t remind me again";
            this.buttonIgnore.Click += new System.EventHandler(this.buttonIgnore_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonClose.Location = new System.Drawing.Point(12, 438);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(232, 23);
            this.buttonClose.TabIndex = 1;
            this.buttonClose.Text = "Remind me later";
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // FlashTransferForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(578, 476);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.buttonIgnore);
            this.Controls.Add(this.editDeviceFileContents);
            this.Controls.Add(this.editFlashContents);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonDownloadFromFlash);
            this.Controls.Add(this.buttonUploadToFlash);
            this.Controls.Add(this.labelSummary);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FlashTransferForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Flash maintenance";
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Flags the device to ignore the flash, then closes. If flagging throws, the error is
        /// reported and the form stays open.
        /// </summary>
        private void buttonIgnore_Click(object sender, EventArgs e)
        {
            try
            {
                device.FlagIgnoreFlash();
                Close();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// buttonClose also carries DialogResult.OK and is the form's CancelButton, so pressing Esc
        /// takes the same path.
        /// </summary>
        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Enables both transfer buttons only when no transfer is running. This stops a second
        /// upload or download from starting while a worker is active.
        /// </summary>
        private void UpdateBusy()
        {
            bool busy = !isWorking;
            buttonDownloadFromFlash.Enabled = busy;
            buttonUploadToFlash.Enabled = busy;
        }

        private bool IsWorking
        {
            get { return isWorking; }
            set
            {
                isWorking = value;
                // DoUpload and DoDownload clear this flag on their worker thread, so the button
                // update is posted to the UI thread with BeginInvoke. The field is already written
                // by then, so UpdateBusy reads the new value when it runs.
                if (InvokeRequired)
                {
                    BeginInvoke((System.Threading.ThreadStart) UpdateBusy);
                    return;
                }
                UpdateBusy();
            }
        }

        /// <summary>
        /// Runs on a ThreadEx worker. Failures are reported rather than rethrown, and the finally
        /// block re-enables the buttons whether or not the upload succeeded.
        /// </summary>
        private void DoUpload()
        {
            try
            {
                device.UploadCalibrationDataToFlash();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
            finally
            {
                IsWorking = false;
            }
        }

        /// <summary>
        /// Asks for confirmation only when the upload goes against the recommendation (PreferFlash)
        /// or the recommendation is Ambiguous; answering No aborts. With PreferDeviceFile or any
        /// other value, the upload starts without a prompt.
        /// </summary>
        private void buttonUploadToFlash_Click(object sender, EventArgs e)
        {
            if (flashInfo.TransferRecommendation == FlashTransferRecommendation.PreferFlash)
            {
                if (MessageBox.Show(BaseUIProvider.MainForm,
                    "According to my algorithms, the data stored in the flash memory is more likely to be relevant. Are you sure you want to overwrite it?",
                    "Upload to flash",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return;                    
                }
            }
            else if (flashInfo.TransferRecommendation == FlashTransferRecommendation.Ambiguous)
            {


                if (MessageBox.Show(BaseUIProvider.MainForm,
                    "Are you sure you want to overwrite what is currently stored in the flash memory?",
                    "Upload to flash",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return;
                }
            }

            // The buttons are disabled before the worker starts, so no second click can slip in
            // between.
            IsWorking = true;
            ThreadEx threadEx = new ThreadEx(DoUpload);
            threadEx.Start();
        }

        /// <summary>
        /// Worker body for downloads, with the same error reporting and button re-enabling as
        /// DoUpload.
        /// </summary>
        private void DoDownload()
        {
            try
            {
                device.DownloadCalibrationDataFromFlash();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
            finally
            {
                IsWorking = false;
            }
        }


        /// <summary>
        /// Mirror of the upload click: it prompts when the device file is preferred or the
        /// recommendation is Ambiguous, then downloads on a ThreadEx worker.
        /// </summary>
        private void buttonDownloadFromFlash_Click(object sender, EventArgs e)
        {
            if (flashInfo.TransferRecommendation == FlashTransferRecommendation.PreferDeviceFile)
            {
                if (MessageBox.Show(BaseUIProvider.MainForm,
                    "According to my algorithms, the data stored in the device file is more likely to be relevant. Are you sure you want to overwrite it?",
                    "Download from flash",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return;                    
                }
            }
            else if (flashInfo.TransferRecommendation == FlashTransferRecommendation.Ambiguous)
            {


                if (MessageBox.Show(BaseUIProvider.MainForm,
                    "Are you sure you want to overwrite what is currently stored in the device file?",
                    "Download from flash",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return;
                }
            }

            IsWorking = true;
            ThreadEx threadEx = new ThreadEx(DoDownload);
            threadEx.Start();

        }


        /// <summary>
        /// Splits the check across two 1000 ms timers that share flashInfo and shouldTerminate.
        /// backgroundTimer polls PeekFlashInfo until it returns a value. The Windows Forms timer
        /// waits for that value and for the control form to be shown, then opens the dialog.
        /// </summary>
        private class FlashBackgroundChecker
        {
            TAM3CalorimeterDevice device;
            TAM3CalorimeterControlForm controlForm;
            VanillaTimer backgroundTimer;
            Timer timer;
            FlashInfo flashInfo;

            bool shouldTerminate;

            internal FlashBackgroundChecker(TAM3CalorimeterDevice device,
                TAM3CalorimeterControlForm controlForm)
            {
                this.device = device;
                this.controlForm = controlForm;
            }

            /// <summary>
            /// Throws if called a second time, which it detects because timer is already set. Both
            /// timers are created and enabled here with 1000 ms intervals.
            /// </summary>
            internal void Start()
            {
                if (timer != null)
                {
                    throw new InvalidOperationException("Checker cannot be started twice");
                }

                backgroundTimer = new VanillaTimer();
                backgroundTimer.Interval = 1000;
                backgroundTimer.Tick += backgroundTimer_Tick;
                backgroundTimer.Enabled = true;

                timer = new Timer();
                timer.Interval = 1000;
                timer.Tick += timer_Tick;
                timer.Enabled = true;
            }

            /// <summary>
            /// Stops the UI timer and sets shouldTerminate, so the polling timer disables itself on
            /// its next tick.
            /// </summary>
            private void Abort()
            {
                timer.Enabled = false;
                shouldTerminate = true;
            }

            /// <summary>
            /// The gate order matters. A disposed control form aborts the whole checker, while a
            /// hidden form or missing flash info just waits for the next tick. The timer is
            /// disabled before the state checks, so the dialog is considered at most once, and no
            /// further ticks fire while ShowDialog blocks.
            /// </summary>
            private void timer_Tick(object sender, EventArgs e)
            {
                try
                {
                    if (controlForm.IsDisposed)
                    {
                        Abort();
                        return;
                    }

                    if (!controlForm.IsShown)
                    {
                        return;
                    }

                    if (flashInfo == null)
                    {
                        return;
                    }

                    timer.Enabled = false;

                    // Ok and FlashEmpty need no user action, the same states that
                    // CheckFlashTransfer skips.
                    if (flashInfo.State == FlashState.Ok)
                    {
                        return;
                    }

                    if (flashInfo.State == FlashState.FlashEmpty)
                    {
                        return;
                    }

                    // Shown modally with the control form as owner.
                    using (FlashTransferForm form = new FlashTransferForm(device, flashInfo, true))
                    {
                        form.ShowDialog(controlForm);
                    }
                    
                }
                catch (Exception ex)
                {
                    Unexpected.exception(ex);
                }
            }

            /// <summary>
            /// Polls the device each second, and a null result from PeekFlashInfo is retried on the
            /// next tick. The timer stops once a value arrives, after Abort, or on the first
            /// exception. An exception is reported and leaves flashInfo null, so the UI timer then
            /// never opens the dialog.
            /// </summary>
            private void backgroundTimer_Tick(object sender, EventArgs e)
            {
                if (shouldTerminate || flashInfo != null)
                {
                    backgroundTimer.Enabled = false;
                    return;
                }

                try
                {
                    flashInfo = device.PeekFlashInfo(true);
                    if (flashInfo == null)
                    {
                        // Timed out, try again soon.
                        return;
                    }

                    // Our job is done, so we can stop the timer.
                    backgroundTimer.Enabled = false;
                }
                catch (Exception ex)
                {
                    backgroundTimer.Enabled = false;
                    DeviceExceptionManager.UpdateFailed(ex);
                }
            }



        }
    }
}
