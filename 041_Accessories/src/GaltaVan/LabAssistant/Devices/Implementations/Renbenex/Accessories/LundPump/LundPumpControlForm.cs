/*
 * Shows one pump's state and sends user commands to it. The constructor builds the controls,
 * stores the device and its step-limit value, turns controls on or off by firmware version, user
 * level and stirrer presence, and moves the stirrer tab in from a separate form. OnShow subscribes
 * to position and action events, and OnHide removes those handlers again. Action events redraw the
 * four manual buttons and the inject button from the device's current action. Position reports
 * turn the step limit minus the current position into a remaining volume. Edits to volume,
 * duration or syringe data recompute the achievable dispense figures, and the settings buttons
 * write typed values to device properties. Device exceptions go to DeviceExceptionManager.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    using System;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;
    using GaltaVan.DataSets;
    using GaltaVan.LabAssistant.Core;
    using GaltaVan.LabAssistant.Devices;
    using GaltaVan.LabAssistant.UI;
    using GaltaVan.UI;
    using GaltaVan.Util;
    using LANumberConvert = GaltaVan.Util.NumberConvert;

    /// <summary>
    /// Display/controls a Lund pump.
    /// </summary>
    public class LundPumpControlForm : System.Windows.Forms.Form, IValueProvider, IDisplayStateListener
    {
        /// <summary>
        /// Set once in the constructor by casting the given device, so passing any other device
        /// type fails there with InvalidCastException. Every handler below depends on it.
        /// </summary>
        private LundPumpDevice device;
        /// <summary>
        /// Stays null unless the device reports stirrers, and is never used again after the
        /// constructor.
        /// </summary>
        private StirrerControlForm stirrerControlForm = null;

        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonSetThreadPitch;
        private System.Windows.Forms.Label label3;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editThreadPitch;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editCurrentThreadPitch;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Button buttonStirrerMaxRate;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editStirrerMaxRate;
        private System.Windows.Forms.Panel panelStirrerSettings;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editStirrerPulsesPerRev;
        private System.Windows.Forms.Label label14;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Button buttonSetStirrerPulsesPerRev;

        /// <summary>
        /// The value object is kept, and Get is called on every position report rather than once. A
        /// limit that arrives after construction is therefore still used.
        /// </summary>
        private GaltaVan.DataSets.IntegerValue upperLimitInt;
        private TabPage generalPage;
        private TabPage settingsPage;
        private Label label1;
        private GaltaVan.LabAssistant.UI.SubscriberEdit volumeInfo;
        private Label label9;
        private Label label7;
        private GaltaVan.LabAssistant.UI.SubscriberEdit syringeVolume;
        private GaltaVan.LabAssistant.UI.SubscriberEdit syringeLength;
        private CheckBox userFastBackButton;
        private PictureBox pictureBox1;
        private Button setVolume;
        private Button setLength;
        private Label label12;
        private Label label13;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit4;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
        private CheckBox userFastForwardButton;
        private GroupBox manualGroup;
        private Label remainLabel;
        private FormattedEdit remainVolume;
        private RichTextLabel remainNote;
        private GroupBox injectGroup;
        private Label exactDuration;
        private Label exactVolume;
        private Button dispenseButton;
        private FormattedEdit dispenseDuration;
        private FormattedEdit dispenseVolume;
        private Label label26;
        private Label label27;

        private System.ComponentModel.Container components = new System.ComponentModel.Container();
        private CheckBox userSlowBackButton;
        private CheckBox userSlowForwardButton;

        /// <summary>
        /// Constructor, builds the layout.
        /// </summary>
        public LundPumpControlForm(GaltaVan.LabAssistant.Devices.Device device) : base()
        {
            // Must run first, because every control field read below is created in
            // InitializeComponent.
            InitializeComponent();

            // The device is known before the starting volume is set, as the TextChanged that the
            // volume raises reaches setExactValues; the explicit call below fills the labels too.
            this.device = (LundPumpDevice)device;
            this.dispenseVolume.Value = 0.00001;
            setExactValues();

            // Lund Pump version 1.5.34 has a new property "upperLimit" which indicates the maximum steps the device can travel. This
            // means that we can calculate the remaining volume of the syringe.
            this.upperLimitInt = (GaltaVan.DataSets.IntegerValue)((LundPumpDevice)device).GetValue("persistentData.publicData.upperLimit");

            // Firmware older than 534 cannot report the remaining volume or run slow moves, so
            // those controls are disabled; updateActionButtons, which updateLockState runs after
            // enabling the manual group, disables the slow buttons again for such versions.
            if (this.device.GetVersion() < 534)
            {
                this.remainLabel.Enabled = false;
                this.remainVolume.Enabled = false;
                this.remainNote.Visible = false;

                this.userSlowBackButton.Enabled = false;
                this.userSlowForwardButton.Enabled = false;
            }
            else
            {
                // If the interrupt transfer message for "upperLimit" fails, the note must be displayed.
                if (this.upperLimitInt.Get() != null)
                {
                    // The note is hidden only when a limit is already present. If the value is
                    // still null, the note stays visible in the inject group.
                    this.remainNote.Visible = false;
                }
            }


            // Disable the thread pitch controls if the device can't set the thread pitch.
            if (!this.device.CanSetThreadPitch || LabAssistantSettings.UserLevel < UserLevel.Intermediate)
            {
                this.buttonSetThreadPitch.Enabled = false;
                this.editCurrentThreadPitch.Enabled = false;
            }

            if (!this.device.HasStirrers || LabAssistantSettings.UserLevel < UserLevel.Intermediate)
            {
                // Lower user levels lose only this panel. The stirrer tab below is still moved in
                // whenever stirrers exist.
                this.panelStirrerSettings.Visible = false;
            }

            if (this.device.HasStirrers)
            {
                
                // The stirrer form gets the same device object, so both views drive one pump.
                this.stirrerControlForm = new StirrerControlForm(this.device);

                //remove the tabs from the "master" control and move them over to this form
                UIUtil.TransferTabPage(this.tabControl, 1, stirrerControlForm.TabControl, stirrerControlForm.TabPageStirrer);
                ExtractedControlsTracker.controlsExtracted(this.stirrerControlForm, this);
            }

            // Runs last because it re-enables whole groups recursively and would otherwise be
            // overwritten by the lines above. remainLabel and remainVolume sit directly on the
            // general page and are not inside those groups, so the version check above stays in
            // force for them.
            updateLockState();
        }

        /// <summary>
        /// Returns  <see cref="GaltaVan.DataSets.Value"/>.
        /// </summary>
        public GaltaVan.DataSets.Value GetValue(string path)
        {
            // Lookups are not handled here; the path is passed straight to the device.
            return this.device.GetValue(path);
        }

        public void OnShow()
        {
            try
            {
                // If one registration throws, the later ones are skipped and the failure goes to
                // OnShowFailed. The handlers write to controls, which is why they are registered
                // through AddMainThread.
                this.device.PositionReport.AddMainThread(new TimedPumpPositionEventHandler(this.Device_PositionReport));
                this.device.ActionStarted.AddMainThread(new PumpActionEventHandler(this.Device_ActionStarted));
                this.device.ActionStopped.AddMainThread(new PumpActionEventHandler(this.Device_ActionStopped));
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.OnShowFailed(exception);
            }
        }

        public void OnHide()
        {
            try
            {
                // Mirrors OnShow one handler at a time; a throw here skips the remaining removals.
                this.device.PositionReport.Remove(new TimedPumpPositionEventHandler(this.Device_PositionReport));
                this.device.ActionStarted.Remove(new PumpActionEventHandler(this.Device_ActionStarted));
                this.device.ActionStopped.Remove(new PumpActionEventHandler(this.Device_ActionStopped));
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.OnHideFailed(exception);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                /* free other managed objects that implement
                 * IDisposable only
                */
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }

            // call dispose on base class
            base.Dispose(disposing);
        }

        // Update the state of a user checkbox, and its text.  Set the tag of the
        // checkbox to the current state of the checkbox.
        private static void SetStopText(CheckBox userCheckbox, string actionText)
        {
            string newText;
            // Only Checked counts here. An Indeterminate button, or a checked one that is
            // disabled, keeps its action text. For example, during SlowSamedir the slow-back
            // button is checked but disabled, so it still reads "< &Backward" rather than "Stop".
            if (userCheckbox.CheckState == CheckState.Checked && userCheckbox.Enabled)
            {
                // If the checkbox is checked, it means the button turns the pump off
                newText = "Stop";
            }
            else
            {
                //otherwise it turns the pump on
                newText = actionText;
            }

            // Set the text only if we actually need to, because updating the
            // text can (visibly) interrupt scrolling the pump.
            if (!string.Equals(userCheckbox.Text, newText))
            {
                userCheckbox.Text = newText;
            }
        }

        /// <summary>
        /// Updates the action buttons. This update is called when an action is started or stopped.
        /// </summary>
        protected void updateActionButtons()
        {
            try
            {
                // Maps the device's single current action onto four button states. At most one of
                // the four is non-Unchecked for any action.
                LundPumpAction action = this.device.GetCurrentAction();
                CheckState slowForward = CheckState.Unchecked;
                CheckState slowBack = CheckState.Unchecked;
                CheckState fastForward = CheckState.Unchecked;
                CheckState fastBack = CheckState.Unchecked;

                // True for the four combined actions below. These show a button as checked or
                // indeterminate but disable all manual buttons and the inject button, so the user
                // cannot start a conflicting move.
                bool otherAction = false;
                switch (action)
                {
                    case LundPumpAction.SlowForward:
                        slowForward = CheckState.Checked;
                        break;
                    case LundPumpAction.SlowBackward:
                        slowBack = CheckState.Checked;
                        break;
                    case LundPumpAction.FastForward:
                        fastForward = CheckState.Checked;
                        break;
                    case LundPumpAction.FastBackward:
                        fastBack = CheckState.Checked;
                        break;
                    case LundPumpAction.SlowSamedir:
                        otherAction = true;
                        slowBack = CheckState.Checked;
                        break;
                    case LundPumpAction.FastOpposite:
                        otherAction = true;
                        slowForward = CheckState.Checked;
                        break;
                    case LundPumpAction.FastSamedir:
                        otherAction = true;
                        // Only the two fast buttons are ThreeState in the designer, and
                        // Indeterminate is assigned only to them. The slow buttons only ever get
                        // Checked or Unchecked.
                        fastBack = CheckState.Indeterminate;
                        break;
                    case LundPumpAction.SlowOpposite:
                        otherAction = true;
                        fastForward = CheckState.Indeterminate;
                        break;
                    // Covers no action and Dispense. All four buttons end unchecked and enabled,
                    // except that the slow pair still needs a new enough firmware version.
                    default:
                        break;
                }

                this.userSlowForwardButton.CheckState = slowForward;
                this.userSlowBackButton.CheckState = slowBack;
                this.userFastForwardButton.CheckState = fastForward;
                this.userFastBackButton.CheckState = fastBack;

                // Slow moves need both the firmware check and no combined action. This re-applies
                // the constructor's rule every time action buttons are updated.
                bool canMoveSlowly = this.device.GetVersion() >= 534;
                this.userSlowForwardButton.Enabled = canMoveSlowly && !otherAction;
                this.userSlowBackButton.Enabled = canMoveSlowly && !otherAction;

                this.userFastForwardButton.Enabled = !otherAction;
                this.userFastBackButton.Enabled = !otherAction;
                // Stays enabled during Dispense, which is how the same button can stop a running
                // dispense.
                this.dispenseButton.Enabled = !otherAction;

                // Apply the same logic when updating the buttons labels
                SetStopText(this.userSlowForwardButton, "&Forward >");
                SetStopText(this.userSlowBackButton, "< &Backward");
                SetStopText(this.userFastForwardButton, "Fast forward >&>");
                SetStopText(this.userFastBackButton, "&<< Fast backward");

                // The text comes from resource keys, unlike the literal labels set just above.
                if (action == LundPumpAction.Dispense)
                {
                    this.dispenseButton.Text = LabAssistantResources.GetDefaultString("lp_StopDispense");
                }
                else
                {
                    this.dispenseButton.Text = LabAssistantResources.GetDefaultString("lp_Dispense");
                }
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.UpdateFailed(exception);
            }
        }

        private void updateLockState()
        {
            bool showLock = false;

            if (showLock)
            {
                UIUtil.setEnabledRecursive(this.injectGroup, false);
                UIUtil.setEnabledRecursive(this.manualGroup, false);
                UIUtil.setEnabledRecursive(this.settingsPage, false);
            }
            else
            {
                // Recursive enabling also turns on the thread pitch controls and the slow buttons.
                // The lines after it narrow them again to what the device, the user level and the
                // firmware allow.
                UIUtil.setEnabledRecursive(this.injectGroup, true);
                UIUtil.setEnabledRecursive(this.manualGroup, true);
                UIUtil.setEnabledRecursive(this.settingsPage, true);
                // The settings page's thread pitch stays as the device and the user level allow.
                bool canSetThreadPitch = this.device.CanSetThreadPitch && LabAssistantSettings.UserLevel >= UserLevel.Intermediate;
                this.buttonSetThreadPitch.Enabled = canSetThreadPitch;
                this.editCurrentThreadPitch.Enabled = canSetThreadPitch;
                updateActionButtons();
            }
        }

        /// <summary>
        /// Asks the device for the volume it can actually deliver for the typed amount, then
        /// computes the duration from that exact volume, not from the typed one. The duration label
        /// is filled only when both fields are defined. An undefined volume blanks both labels.
        /// </summary>
        private void setExactValues()
        {
            try
            {
                if (!this.dispenseVolume.Undefined)
                {
                    double exactVol = this.device.CalculateExactDispenseVolume(this.dispenseVolume.Value);
                    StringBuilder sb = new StringBuilder();
                    sb.Append('(');
                    // The label text is the formatted number wrapped as "(" ... "l)", in the
                    // format the library uses for the given pattern.
                    LANumberConvert.DoubleToString(exactVol, "00000.p", sb);
                    sb.Append("l)");
                    this.exactVolume.Text = sb.ToString();

                    if (!this.dispenseDuration.Undefined)
                    {
                        double exactDur = device.CalculateExactDispenseDuration(exactVol, this.dispenseDuration.Value);
                        // Clearing Length reuses the same builder for the duration text instead of
                        // allocating another one.
                        sb.Length = 0;
                        sb.Append('(');
                        LANumberConvert.DoubleToString(exactDur, "##m##.##s", sb);
                        sb.Append(')');
                        this.exactDuration.Text = sb.ToString();
                    }
                    else
                    {
                        this.exactDuration.Text = null;
                    }
                }
                else
                {
                    this.exactVolume.Text = null;
                    this.exactDuration.Text = null;
                }
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.UpdateFailed(exception);
            }
        }

        #region Event handlers

        private void setVolume_click(object source, System.EventArgs e)
        {
            try
            {
                // An undefined entry is ignored with no message. After a successful set, the exact
                // figures are recomputed because they depend on the syringe geometry.
                if (!this.syringeVolume.Undefined)
                {
                    this.device.SetSyringeVolume(this.syringeVolume.Value);
                    setExactValues();
                }
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void setLength_click(object source, System.EventArgs e)
        {
            try
            {
                // Same pattern as the volume button, for the syringe length.
                if (!this.syringeLength.Undefined)
                {
                    this.device.SetSyringeLength(this.syringeLength.Value);
                    setExactValues();
                }
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void dispenseButton_click(object source, System.EventArgs e)
        {
            try
            {
                // The button works as a toggle. While a dispense runs, a click stops the device.
                // Otherwise it needs both volume and duration defined and silently does nothing if
                // either is missing.
                if (this.device.GetCurrentAction() == LundPumpAction.Dispense)
                {
                    device.Stop();
                }
                else
                {
                    if (!this.dispenseVolume.Undefined && !this.dispenseDuration.Undefined)
                    {
                        device.Dispense(this.dispenseVolume.Value, this.dispenseDuration.Value);
                    }
                }
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void tabPage2_click(object source, System.EventArgs e)
        {
        }

        private void dispenseVolume_textChanged(object source, System.EventArgs e)
        {
            // Every edit to the volume recomputes the exact labels; this also fires for the value
            // set in the constructor.
            setExactValues();
        }

        private void dispenseDuration_textChanged(object source, System.EventArgs e)
        {
            setExactValues();
        }

        /// <summary>
        /// This field is subscribed to the device's syringe volume, so a change made on the device
        /// side also refreshes the exact labels.
        /// </summary>
        private void volumeInfo_textChanged(object source, System.EventArgs e)
        {
            setExactValues();
        }

        private void lengthInfo_textChanged(object source, System.EventArgs e)
        {
            setExactValues();
        }

        private void label1_click(object source, System.EventArgs e)
        {
        }

        private void moveBackward_click(object source, System.EventArgs e)
        {
            try
            {
                // AutoCheck is off, so clicking does not change the checkbox itself. Its state
                // changes only when the device raises an action event that reaches
                // updateActionButtons.
                device.ToggleFastBackward();
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void moveForward_click(object source, System.EventArgs e)
        {
            try
            {
                // Same toggle pattern as fast backward; the button's look waits for the device's
                // action events.
                device.ToggleFastForward();
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void userSlowBackButton_click(object sender, System.EventArgs e)
        {
            try
            {
                // Only reachable while the slow buttons are enabled, which needs the firmware
                // check and no combined action.
                this.device.ToggleSlowBackward();
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void userSlowForwardButton_click(object sender, System.EventArgs e)
        {
            try
            {
                this.device.ToggleSlowForward();
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.ActionFailed(exception);
            }
        }

        private void tabPage2_paint(object source, System.Windows.Forms.PaintEventArgs e)
        {
        }

        /// <summary>
        /// Remaining steps are the upper limit minus the reported position, converted to volume by
        /// the device. For example, a limit of 10000 and position 2500 give 7500 steps. While the
        /// limit is null, the field keeps its last value, which starts at 0.
        /// </summary>
        private void Device_PositionReport(object source, TimedPumpPositionEventArgs e)
        {
            try
            {
                CInteger upper = this.upperLimitInt.Get();

                if (upper != null)
                {
                    int maxStep = upper.intValue();
                    int currentStep = e.Position;
                    int remainingStep = maxStep - currentStep;

                    double remainingVol = this.device.StepsToVolume(remainingStep);

                    this.remainVolume.Value = remainingVol;
                }
            }
            catch (System.Exception exception)
            {
                DeviceExceptionManager.UpdateFailed(exception);
            }
        }

        private void Device_ActionStarted(object source, PumpActionEventArgs e)
        {
            // Started and stopped events both redraw every action button from the device's current
            // action, not from the event arguments.
            updateActionButtons();
        }

        private void Device_ActionStopped(object source, PumpActionEventArgs e)
        {
            updateActionButtons();
        }
        #endregion

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LundPumpControlForm));
            this.tabControl = new System.Windows.Forms.TabControl();
            this.generalPage = new System.Windows.Forms.TabPage();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.manualGroup = new System.Windows.Forms.GroupBox();
            this.userFastBackButton = new System.Windows.Forms.CheckBox();
            this.userFastForwardButton = new System.Windows.Forms.CheckBox();
            this.userSlowForwardButton = new System.Windows.Forms.CheckBox();
            this.userSlowBackButton = new System.Windows.Forms.CheckBox();
            this.injectGroup = new System.Windows.Forms.GroupBox();
            this.label27 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.dispenseVolume = new GaltaVan.UI.FormattedEdit();
            this.dispenseDuration = new GaltaVan.UI.FormattedEdit();
            this.dispenseButton = new System.Windows.Forms.Button();
            this.exactVolume = new System.Windows.Forms.Label();
            this.exactDuration = new System.Windows.Forms.Label();
            this.remainNote = new GaltaVan.UI.RichTextLabel();
            this.remainVolume = new GaltaVan.UI.FormattedEdit();
            this.remainLabel = new System.Windows.Forms.Label();
            this.volumeInfo = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label1 = new System.Windows.Forms.Label();
            this.settingsPage = new System.Windows.Forms.TabPage();
            this.panelStirrerSettings = new System.Windows.Forms.Panel();
            this.editStirrerPulsesPerRev = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label14 = new System.Windows.Forms.Label();
            this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label15 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.buttonSetStirrerPulsesPerRev = new System.Windows.Forms.Button();
            this.editStirrerMaxRate = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label8 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.buttonStirrerMaxRate = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.editCurrentThreadPitch = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonSetThreadPitch = new System.Windows.Forms.Button();
            this.editThreadPitch = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.setLength = new System.Windows.Forms.Button();
            this.setVolume = new System.Windows.Forms.Button();
            this.syringeLength = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.syringeVolume = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label9 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.tabControl.SuspendLayout();
            this.generalPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.manualGroup.SuspendLayout();
            this.injectGroup.SuspendLayout();
            this.settingsPage.SuspendLayout();
            this.panelStirrerSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.generalPage);
            this.tabControl.Controls.Add(this.settingsPage);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(606, 328);
            this.tabControl.TabIndex = 0;
            this.tabControl.Text = "tabControl1";
            // 
            // generalPage
            // 
            this.generalPage.Controls.Add(this.pictureBox1);
            this.generalPage.Controls.Add(this.manualGroup);
            this.generalPage.Controls.Add(this.injectGroup);
            this.generalPage.Controls.Add(this.remainVolume);
            this.generalPage.Controls.Add(this.remainLabel);
            this.generalPage.Controls.Add(this.volumeInfo);
            this.generalPage.Controls.Add(this.label1);
            this.generalPage.Location = new System.Drawing.Point(4, 22);
            this.generalPage.Name = "generalPage";
            this.generalPage.Size = new System.Drawing.Size(598, 302);
            this.generalPage.TabIndex = 0;
            this.generalPage.Text = "General";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(284, 80);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(250, 122);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 7;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Text = "pictureBox1";
            // 
            // manualGroup
            // 
            this.manualGroup.Controls.Add(this.userFastBackButton);
            this.manualGroup.Controls.Add(this.userFastForwardButton);
            this.manualGroup.Controls.Add(this.userSlowForwardButton);
            this.manualGroup.Controls.Add(this.userSlowBackButton);
            this.manualGroup.Location = new System.Drawing.Point(14, 206);
            this.manualGroup.Name = "manualGroup";
            this.manualGroup.Size = new System.Drawing.Size(248, 88);
            this.manualGroup.TabIndex = 5;
            this.manualGroup.TabStop = false;
            this.manualGroup.Text = "Manual syringe control";
            // 
            // userFastBackButton
            // 
            this.userFastBackButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.userFastBackButton.AutoCheck = false;
            this.userFastBackButton.Location = new System.Drawing.Point(12, 24);
            this.userFastBackButton.Name = "userFastBackButton";
            this.userFastBackButton.Size = new System.Drawing.Size(104, 23);
            this.userFastBackButton.TabIndex = 0;
            this.userFastBackButton.Text = "&<< Fast backward";
            this.userFastBackButton.ThreeState = true;
            this.userFastBackButton.Click += new System.EventHandler(this.moveBackward_click);
            // 
            // userFastForwardButton
            // 
            this.userFastForwardButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.userFastForwardButton.AutoCheck = false;
            this.userFastForwardButton.Location = new System.Drawing.Point(130, 24);
            this.userFastForwardButton.Name = "userFastForwardButton";
            this.userFastForwardButton.Size = new System.Drawing.Size(104, 23);
            this.userFastForwardButton.TabIndex = 1;
            this.userFastForwardButton.Text = "Fast forward >&>";
            this.userFastForwardButton.ThreeState = true;
            this.userFastForwardButton.Click += new System.EventHandler(this.moveForward_click);
            // 
            // userSlowForwardButton
            // 
            this.userSlowForwardButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.userSlowForwardButton.AutoCheck = false;
            this.userSlowForwardButton.Location = new System.Drawing.Point(130, 54);
            this.userSlowForwardButton.Name = "userSlowForwardButton";
            this.userSlowForwardButton.Size = new System.Drawing.Size(104, 23);
            this.userSlowForwardButton.TabIndex = 3;
            this.userSlowForwardButton.Text = "&Forward >";
            this.userSlowForwardButton.Click += new System.EventHandler(this.userSlowForwardButton_click);
            // 
            // userSlowBackButton
            // 
            this.userSlowBackButton.Appearance = System.Windows.Forms.Appearance.Button;
            this.userSlowBackButton.AutoCheck = false;
            this.userSlowBackButton.Location = new System.Drawing.Point(12, 54);
            this.userSlowBackButton.Name = "userSlowBackButton";
            this.userSlowBackButton.Size = new System.Drawing.Size(104, 23);
            this.userSlowBackButton.TabIndex = 2;
            this.userSlowBackButton.Text = "< &Backward";
            this.userSlowBackButton.Click += new System.EventHandler(this.userSlowBackButton_click);
            // 
            // injectGroup
            // 
            this.injectGroup.Controls.Add(this.label27);
            this.injectGroup.Controls.Add(this.label26);
            this.injectGroup.Controls.Add(this.dispenseVolume);
            this.injectGroup.Controls.Add(this.dispenseDuration);
            this.injectGroup.Controls.Add(this.dispenseButton);
            this.injectGroup.Controls.Add(this.exactVolume);
            this.injectGroup.Controls.Add(this.exactDuration);
            this.injectGroup.Controls.Add(this.remainNote);
            this.injectGroup.Location = new System.Drawing.Point(14, 76);
            this.injectGroup.Name = "injectGroup";
            this.injectGroup.Size = new System.Drawing.Size(248, 126);
            this.injectGroup.TabIndex = 4;
            this.injectGroup.TabStop = false;
            this.injectGroup.Text = "Inject";
            // 
            // label27
            // 
            this.label27.Location = new System.Drawing.Point(8, 22);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(44, 20);
            this.label27.TabIndex = 0;
            this.label27.Text = "&Volume";
            // 
            // label26
            // 
            this.label26.Location = new System.Drawing.Point(8, 46);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(52, 18);
            this.label26.TabIndex = 3;
            this.label26.Text = "&Duration";
            // 
            // dispenseVolume
            // 
            this.dispenseVolume.DefaultPrefix = "µ";
            this.dispenseVolume.Format = "000##.";
            this.dispenseVolume.Location = new System.Drawing.Point(66, 18);
            this.dispenseVolume.Name = "dispenseVolume";
            this.dispenseVolume.Size = new System.Drawing.Size(78, 20);
            this.dispenseVolume.TabIndex = 4;
            this.dispenseVolume.UsePrefix = true;
            this.dispenseVolume.WantedUnit = "l";
            this.dispenseVolume.TextChanged += new System.EventHandler(this.dispenseVolume_textChanged);
            // 
            // dispenseDuration
            // 
            this.dispenseDuration.Format = "## m ##.## s";
            this.dispenseDuration.Location = new System.Drawing.Point(66, 44);
            this.dispenseDuration.Name = "dispenseDuration";
            this.dispenseDuration.ParsePrefix = false;
            this.dispenseDuration.ParseRelativeTime = true;
            this.dispenseDuration.Size = new System.Drawing.Size(78, 20);
            this.dispenseDuration.TabIndex = 4;
            this.dispenseDuration.Value = 10D;
            this.dispenseDuration.TextChanged += new System.EventHandler(this.dispenseDuration_textChanged);
            // 
            // dispenseButton
            // 
            this.dispenseButton.Location = new System.Drawing.Point(60, 74);
            this.dispenseButton.Name = "dispenseButton";
            this.dispenseButton.Size = new System.Drawing.Size(90, 23);
            this.dispenseButton.TabIndex = 6;
            this.dispenseButton.Text = "&Inject";
            this.dispenseButton.Click += new System.EventHandler(this.dispenseButton_click);
            // 
            // exactVolume
            // 
            this.exactVolume.Location = new System.Drawing.Point(164, 20);
            this.exactVolume.Name = "exactVolume";
            this.exactVolume.Size = new System.Drawing.Size(60, 14);
            this.exactVolume.TabIndex = 2;
            this.exactVolume.Text = "( )";
            // 
            // exactDuration
            // 
            this.exactDuration.Location = new System.Drawing.Point(164, 44);
            this.exactDuration.Name = "exactDuration";
            this.exactDuration.Size = new System.Drawing.Size(78, 14);
            this.exactDuration.TabIndex = 5;
            this.exactDuration.Text = "( )";
            // 
            // remainNote
            // 
            this.remainNote.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.remainNote.Location = new System.Drawing.Point(284, 14);
            this.remainNote.Name = "remainNote";
            this.remainNote.RTF = "{\\b NOTE!}  The syringe must be fully emptied once before the remaining syringe volu" +
                "me can be calculated.";
            this.remainNote.Size = new System.Drawing.Size(302, 54);
            this.remainNote.TabIndex = 6;
            this.remainNote.WordWrap = true;
            // 
            // remainVolume
            // 
            this.remainVolume.AllowFocus = false;
            this.remainVolume.EditColor = System.Drawing.SystemColors.Info;
            this.remainVolume.DefaultPrefix = "µ";
            this.remainVolume.EditTabStop = false;
            this.remainVolume.Format = "0000.";
            this.remainVolume.Location = new System.Drawing.Point(174, 14);
            this.remainVolume.Name = "remainVolume";
            this.remainVolume.ReadOnly = true;
            this.remainVolume.Size = new System.Drawing.Size(86, 20);
            this.remainVolume.TabIndex = 1;
            this.remainVolume.UsePrefix = true;
            this.remainVolume.Value = 0D;
            this.remainVolume.WantedUnit = "l";
            // 
            // remainLabel
            // 
            this.remainLabel.Location = new System.Drawing.Point(16, 16);
            this.remainLabel.Name = "remainLabel";
            this.remainLabel.Size = new System.Drawing.Size(138, 14);
            this.remainLabel.TabIndex = 0;
            this.remainLabel.Text = "&Remaining syringe volume";
            // 
            // volumeInfo
            // 
            this.volumeInfo.AllowFocus = false;
            this.volumeInfo.EditColor = System.Drawing.SystemColors.Control;
            this.volumeInfo.DataSetKey = "persistentData.publicData.syringeVolume";
            this.volumeInfo.EditTabStop = false;
            this.volumeInfo.Format = "0000#.";
            this.volumeInfo.Location = new System.Drawing.Point(174, 42);
            this.volumeInfo.Name = "volumeInfo";
            this.volumeInfo.ReadOnlyDefault = true;
            this.volumeInfo.Size = new System.Drawing.Size(86, 20);
            this.volumeInfo.Subscribe = true;
            this.volumeInfo.TabIndex = 3;
            this.volumeInfo.TabStop = false;
            this.volumeInfo.UsePrefix = true;
            this.volumeInfo.WantedUnit = "l";
            this.volumeInfo.TextChanged += new System.EventHandler(this.volumeInfo_textChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(14, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(136, 14);
            this.label1.TabIndex = 2;
            this.label1.Text = "&Total syringe volume";
            // 
            // settingsPage
            // 
            this.settingsPage.Controls.Add(this.panelStirrerSettings);
            this.settingsPage.Controls.Add(this.label5);
            this.settingsPage.Controls.Add(this.label4);
            this.settingsPage.Controls.Add(this.editCurrentThreadPitch);
            this.settingsPage.Controls.Add(this.label2);
            this.settingsPage.Controls.Add(this.buttonSetThreadPitch);
            this.settingsPage.Controls.Add(this.editThreadPitch);
            this.settingsPage.Controls.Add(this.label3);
            this.settingsPage.Controls.Add(this.subscriberEdit5);
            this.settingsPage.Controls.Add(this.subscriberEdit4);
            this.settingsPage.Controls.Add(this.label13);
            this.settingsPage.Controls.Add(this.label12);
            this.settingsPage.Controls.Add(this.setLength);
            this.settingsPage.Controls.Add(this.setVolume);
            this.settingsPage.Controls.Add(this.syringeLength);
            this.settingsPage.Controls.Add(this.syringeVolume);
            this.settingsPage.Controls.Add(this.label9);
            this.settingsPage.Controls.Add(this.label7);
            this.settingsPage.Location = new System.Drawing.Point(4, 22);
            this.settingsPage.Name = "settingsPage";
            this.settingsPage.Size = new System.Drawing.Size(598, 302);
            this.settingsPage.TabIndex = 1;
            this.settingsPage.Text = "Settings";
            // 
            // panelStirrerSettings
            // 
            this.panelStirrerSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelStirrerSettings.Controls.Add(this.editStirrerPulsesPerRev);
            this.panelStirrerSettings.Controls.Add(this.label14);
            this.panelStirrerSettings.Controls.Add(this.subscriberEdit3);
            this.panelStirrerSettings.Controls.Add(this.label15);
            this.panelStirrerSettings.Controls.Add(this.label16);
            this.panelStirrerSettings.Controls.Add(this.label17);
            this.panelStirrerSettings.Controls.Add(this.buttonSetStirrerPulsesPerRev);
            this.panelStirrerSettings.Controls.Add(this.editStirrerMaxRate);
            this.panelStirrerSettings.Controls.Add(this.label6);
            this.panelStirrerSettings.Controls.Add(this.subscriberEdit1);
            this.panelStirrerSettings.Controls.Add(this.label8);
            this.panelStirrerSettings.Controls.Add(this.label10);
            this.panelStirrerSettings.Controls.Add(this.label11);
            this.panelStirrerSettings.Controls.Add(this.buttonStirrerMaxRate);
            this.panelStirrerSettings.Location = new System.Drawing.Point(0, 108);
            this.panelStirrerSettings.Name = "panelStirrerSettings";
            this.panelStirrerSettings.Size = new System.Drawing.Size(598, 80);
            this.panelStirrerSettings.TabIndex = 24;
            this.panelStirrerSettings.Paint += new System.Windows.Forms.PaintEventHandler(this.panelStirrerSettings_Paint);
            // 
            // editStirrerPulsesPerRev
            // 
            this.editStirrerPulsesPerRev.DataSetKey = "volatileData.publicData.stirrerPulsesPerRev";
            this.editStirrerPulsesPerRev.Format = "###";
            this.editStirrerPulsesPerRev.Location = new System.Drawing.Point(111, 39);
            this.editStirrerPulsesPerRev.Name = "editStirrerPulsesPerRev";
            this.editStirrerPulsesPerRev.ReadOnlyDefault = false;
            this.editStirrerPulsesPerRev.Size = new System.Drawing.Size(70, 20);
            this.editStirrerPulsesPerRev.TabIndex = 25;
            this.editStirrerPulsesPerRev.TabStop = false;
            this.editStirrerPulsesPerRev.UsePrefix = true;
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(185, 41);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(57, 18);
            this.label14.TabIndex = 29;
            this.label14.Text = "pulses/rev";
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.AllowFocus = false;
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit3.DataSetKey = "volatileData.publicData.stirrerPulsesPerRev";
            this.subscriberEdit3.Format = "0000##.";
            this.subscriberEdit3.Location = new System.Drawing.Point(395, 39);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ReadOnlyDefault = true;
            this.subscriberEdit3.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 28;
            this.subscriberEdit3.TabStop = false;
            this.subscriberEdit3.UsePrefix = true;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(300, 41);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(90, 13);
            this.label15.TabIndex = 27;
            this.label15.Text = "Stirrer pulses/rev:";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(16, 41);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(90, 13);
            this.label16.TabIndex = 24;
            this.label16.Text = "Stirrer pulses/rev:";
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(469, 41);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(60, 18);
            this.label17.TabIndex = 30;
            this.label17.Text = "pulses/rev";
            // 
            // buttonSetStirrerPulsesPerRev
            // 
            this.buttonSetStirrerPulsesPerRev.Location = new System.Drawing.Point(248, 35);
            this.buttonSetStirrerPulsesPerRev.Name = "buttonSetStirrerPulsesPerRev";
            this.buttonSetStirrerPulsesPerRev.Size = new System.Drawing.Size(42, 23);
            this.buttonSetStirrerPulsesPerRev.TabIndex = 26;
            this.buttonSetStirrerPulsesPerRev.Text = "->";
            this.buttonSetStirrerPulsesPerRev.Click += new System.EventHandler(this.buttonSetStirrerPulsesPerRev_Click);
            // 
            // editStirrerMaxRate
            // 
            this.editStirrerMaxRate.DataSetKey = "volatileData.publicData.approxStirrerMaxRate";
            this.editStirrerMaxRate.Format = "0000##.";
            this.editStirrerMaxRate.Location = new System.Drawing.Point(111, 8);
            this.editStirrerMaxRate.Name = "editStirrerMaxRate";
            this.editStirrerMaxRate.ReadOnlyDefault = false;
            this.editStirrerMaxRate.Size = new System.Drawing.Size(70, 20);
            this.editStirrerMaxRate.TabIndex = 18;
            this.editStirrerMaxRate.TabStop = false;
            this.editStirrerMaxRate.UsePrefix = true;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(185, 10);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(50, 18);
            this.label6.TabIndex = 22;
            this.label6.Text = "revs/min";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.AllowFocus = false;
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit1.DataSetKey = "volatileData.publicData.approxStirrerMaxRate";
            this.subscriberEdit1.Format = "0000##.";
            this.subscriberEdit1.Location = new System.Drawing.Point(395, 8);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ReadOnlyDefault = true;
            this.subscriberEdit1.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 21;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.UsePrefix = true;
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(300, 10);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(92, 18);
            this.label8.TabIndex = 20;
            this.label8.Text = "Stirrer max rate:";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(16, 10);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(92, 18);
            this.label10.TabIndex = 17;
            this.label10.Text = "Stirrer max rate:";
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(469, 10);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(50, 18);
            this.label11.TabIndex = 23;
            this.label11.Text = "revs/min";
            // 
            // buttonStirrerMaxRate
            // 
            this.buttonStirrerMaxRate.Location = new System.Drawing.Point(248, 4);
            this.buttonStirrerMaxRate.Name = "buttonStirrerMaxRate";
            this.buttonStirrerMaxRate.Size = new System.Drawing.Size(42, 23);
            this.buttonStirrerMaxRate.TabIndex = 19;
            this.buttonStirrerMaxRate.Text = "->";
            this.buttonStirrerMaxRate.Click += new System.EventHandler(this.buttonStirrerMaxRate_Click);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(469, 86);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(50, 18);
            this.label5.TabIndex = 16;
            this.label5.Text = "revs/mm";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(185, 86);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(50, 18);
            this.label4.TabIndex = 15;
            this.label4.Text = "revs/mm";
            // 
            // editCurrentThreadPitch
            // 
            this.editCurrentThreadPitch.AllowFocus = false;
            this.editCurrentThreadPitch.EditColor = System.Drawing.SystemColors.Control;
            this.editCurrentThreadPitch.DataSetKey = "volatileData.publicData.revsPerMM";
            this.editCurrentThreadPitch.Format = "0000##.";
            this.editCurrentThreadPitch.Location = new System.Drawing.Point(395, 84);
            this.editCurrentThreadPitch.Name = "editCurrentThreadPitch";
            this.editCurrentThreadPitch.ReadOnlyDefault = true;
            this.editCurrentThreadPitch.Size = new System.Drawing.Size(70, 20);
            this.editCurrentThreadPitch.Subscribe = true;
            this.editCurrentThreadPitch.TabIndex = 14;
            this.editCurrentThreadPitch.TabStop = false;
            this.editCurrentThreadPitch.UsePrefix = true;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(300, 86);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 18);
            this.label2.TabIndex = 13;
            this.label2.Text = "Thread pitch:";
            // 
            // buttonSetThreadPitch
            // 
            this.buttonSetThreadPitch.Location = new System.Drawing.Point(248, 80);
            this.buttonSetThreadPitch.Name = "buttonSetThreadPitch";
            this.buttonSetThreadPitch.Size = new System.Drawing.Size(42, 23);
            this.buttonSetThreadPitch.TabIndex = 12;
            this.buttonSetThreadPitch.Text = "->";
            this.buttonSetThreadPitch.Click += new System.EventHandler(this.buttonSetThreadPitch_Click);
            // 
            // editThreadPitch
            // 
            this.editThreadPitch.DataSetKey = "volatileData.publicData.revsPerMM";
            this.editThreadPitch.Format = "0000##.";
            this.editThreadPitch.Location = new System.Drawing.Point(111, 84);
            this.editThreadPitch.Name = "editThreadPitch";
            this.editThreadPitch.ReadOnlyDefault = false;
            this.editThreadPitch.Size = new System.Drawing.Size(70, 20);
            this.editThreadPitch.TabIndex = 11;
            this.editThreadPitch.TabStop = false;
            this.editThreadPitch.UsePrefix = true;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 86);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(78, 18);
            this.label3.TabIndex = 10;
            this.label3.Text = "Thread pitch:";
            // 
            // subscriberEdit5
            // 
            this.subscriberEdit5.AllowFocus = false;
            this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit5.DataSetKey = "persistentData.publicData.syringeLength";
            this.subscriberEdit5.Format = "0000##.";
            this.subscriberEdit5.Location = new System.Drawing.Point(395, 52);
            this.subscriberEdit5.Name = "subscriberEdit5";
            this.subscriberEdit5.ReadOnlyDefault = true;
            this.subscriberEdit5.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit5.Subscribe = true;
            this.subscriberEdit5.TabIndex = 9;
            this.subscriberEdit5.TabStop = false;
            this.subscriberEdit5.UsePrefix = true;
            this.subscriberEdit5.WantedUnit = "m";
            // 
            // subscriberEdit4
            // 
            this.subscriberEdit4.AllowFocus = false;
            this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit4.DataSetKey = "persistentData.publicData.syringeVolume";
            this.subscriberEdit4.Format = "0000##.";
            this.subscriberEdit4.Location = new System.Drawing.Point(395, 22);
            this.subscriberEdit4.Name = "subscriberEdit4";
            this.subscriberEdit4.ReadOnlyDefault = true;
            this.subscriberEdit4.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit4.Subscribe = true;
            this.subscriberEdit4.TabIndex = 4;
            this.subscriberEdit4.TabStop = false;
            this.subscriberEdit4.UsePrefix = true;
            this.subscriberEdit4.WantedUnit = "l";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(300, 56);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(84, 18);
            this.label13.TabIndex = 8;
            this.label13.Text = "Syringe length:";
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(300, 26);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(100, 20);
            this.label12.TabIndex = 3;
            this.label12.Text = "Syringe volume:";
            // 
            // setLength
            // 
            this.setLength.Location = new System.Drawing.Point(248, 48);
            this.setLength.Name = "setLength";
            this.setLength.Size = new System.Drawing.Size(42, 23);
            this.setLength.TabIndex = 7;
            this.setLength.Text = "->";
            this.setLength.Click += new System.EventHandler(this.setLength_click);
            // 
            // setVolume
            // 
            this.setVolume.Location = new System.Drawing.Point(248, 18);
            this.setVolume.Name = "setVolume";
            this.setVolume.Size = new System.Drawing.Size(42, 23);
            this.setVolume.TabIndex = 2;
            this.setVolume.Text = "->";
            this.setVolume.Click += new System.EventHandler(this.setVolume_click);
            // 
            // syringeLength
            // 
            this.syringeLength.DataSetKey = "persistentData.publicData.syringeLength";
            this.syringeLength.Format = "0000##.";
            this.syringeLength.Location = new System.Drawing.Point(111, 52);
            this.syringeLength.Name = "syringeLength";
            this.syringeLength.ReadOnlyDefault = false;
            this.syringeLength.Size = new System.Drawing.Size(70, 20);
            this.syringeLength.TabIndex = 6;
            this.syringeLength.TabStop = false;
            this.syringeLength.UsePrefix = true;
            this.syringeLength.WantedUnit = "m";
            // 
            // syringeVolume
            // 
            this.syringeVolume.DataSetKey = "persistentData.publicData.syringeVolume";
            this.syringeVolume.Format = "0000##.";
            this.syringeVolume.Location = new System.Drawing.Point(111, 22);
            this.syringeVolume.Name = "syringeVolume";
            this.syringeVolume.ReadOnlyDefault = false;
            this.syringeVolume.Size = new System.Drawing.Size(70, 20);
            this.syringeVolume.TabIndex = 1;
            this.syringeVolume.TabStop = false;
            this.syringeVolume.UsePrefix = true;
            this.syringeVolume.WantedUnit = "l";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(16, 56);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(88, 18);
            this.label9.TabIndex = 5;
            this.label9.Text = "Syringe length:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(16, 26);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(88, 20);
            this.label7.TabIndex = 0;
            this.label7.Text = "Syringe volume:";
            // 
            // LundPumpControlForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(606, 328);
            this.Controls.Add(this.tabControl);
            this.Name = "LundPumpControlForm";
            this.Text = "LundPumpControlForm";
            this.tabControl.ResumeLayout(false);
            this.generalPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.manualGroup.ResumeLayout(false);
            this.injectGroup.ResumeLayout(false);
            this.settingsPage.ResumeLayout(false);
            this.panelStirrerSettings.ResumeLayout(false);
            this.panelStirrerSettings.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private void buttonSetThreadPitch_Click(object sender, EventArgs e)
        {
            // Unlike the stirrer buttons, an empty thread pitch is reported with a message box
            // before returning.
            if (this.editThreadPitch.Undefined)
            {
                MessageBox.Show(this, "Insufficient input", LabAssistantCore.ApplicationName, MessageBoxButtons.OK);
                return;
            }

            double value = this.editThreadPitch.Value;

            try
            {
                // The new pitch is written through a device property; any exception goes to
                // ActionFailed.
                this.device.ThreadPitch = value;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void buttonStirrerMaxRate_Click(object sender, EventArgs e)
        {
            // An empty rate returns without any message.
            if (this.editStirrerMaxRate.Undefined)
                return;

            double value = this.editStirrerMaxRate.Value;

            try
            {
                this.device.ApproxMaxStirrerRate = value;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void panelStirrerSettings_Paint(object sender, PaintEventArgs e)
        {

        }

        private void buttonSetStirrerPulsesPerRev_Click(object sender, EventArgs e)
        {
            if (this.editStirrerPulsesPerRev.Undefined)
                return;

            // The cast drops the fraction toward zero, so a typed 12.7 becomes 12 pulses per
            // revolution.
            int value = (int)this.editStirrerPulsesPerRev.Value;

            try
            {
                this.device.StirrerPulsesPerRev = value;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

    }
}
