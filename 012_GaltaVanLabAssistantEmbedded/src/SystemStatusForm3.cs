/*
 * Shows a borderless login form that also reports system status: the logged-in domain users, the
 * running experiments, the thermostat and either four channel panels or one multi-calorimeter
 * panel. The constructor requires the user, device, experiment and domain-login trackers to exist.
 * It keeps the bounds of the designer's placeholder panels and disposes the panels so status
 * controls can be built in their place later. OnHandleCreated starts the server connection
 * tracker, subscribes to device-set and experiment-set changes and fills both displays; Dispose
 * undoes each of these. The Login button runs PerformLogin, and on success sets DialogResult to OK
 * so the caller can read Session.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.Globalization;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.Documents;

using DevExpress.XtraEditors;

using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>
	/// Summary description for SystemStatusForm.
	/// </summary>
	public class SystemStatusForm3: System.Windows.Forms.Form {
		
		#region Initialization and finalization

        /// <summary>
        /// Occurs after the login form to the system has been displayed.
        /// </summary>
        public static event EventHandler LoginFormShown;
        /// <summary>
        /// Occurs when the login form has been closed.
        /// </summary>
        public static event EventHandler LoginFormClosed;

        /// <summary>
        /// Size of every per-channel array below. It is also the exact number of contained devices
        /// that switches InitializeDevices to the four-channel layout.
        /// </summary>
        private const int NumChannels = 4;

        /// <summary>
        /// Starts true, so the single-channel panel is in front until a thermostat with exactly
        /// NumChannels contained devices is found.
        /// </summary>
        private bool isSingleChannel = true;
        /// <summary>
        /// Slot i holds the device shown in the designer's channel i+1 controls. A null slot shows
        /// that channel's not-found label.
        /// </summary>
        private Device[] channelDevices = new Device[NumChannels];
        private DeviceCache[] channelDeviceCaches = new DeviceCache[NumChannels];
        /// <summary>
        /// Filled in the constructor from the placeholder panels. New channel status controls take
        /// these bounds.
        /// </summary>
        private Rectangle[] channelStatusBounds = new Rectangle[NumChannels];
        private PictureBox[] channelLockPictureBoxes = new PictureBox[NumChannels];
        private Label[] channelLockOwnerLabels = new Label[NumChannels];
        private Control[] channelStatusControls = new Control[NumChannels];
        private Label[] channelNameLabels = new Label[NumChannels];
        private Label[] channelNotFoundLabels = new Label[NumChannels];

        /// <summary>
        /// Starts empty, so the first UpdateExperiments has nothing to reuse or dispose.
        /// </summary>
        private ExperimentInfo[] experimentInfos = new ExperimentInfo[0];

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(SystemStatusForm3));
        /// <summary>
        /// UpdateLockPicture uses FullLockImage for locks claimed by self or by another, and
        /// PartialLockImage for every other locked state.
        /// </summary>
        private static readonly Bitmap FullLockImage = ImageLoader.loadBitmapFromResource(typeof(DeviceUIManager), "fulldevicelock.bmp", true);
        private static readonly Bitmap PartialLockImage = ImageLoader.loadBitmapFromResource(typeof(DeviceUIManager), "partialdevicelock.bmp", true);

		public SystemStatusForm3() {		
			//
			// Required for Windows Form Designer support
			//
            InitializeComponent();

            // Later code calls these trackers' Current instances without its own null checks, such
            // as GetLoggedInUsers below and the subscriptions in OnHandleCreated.
            if (UserManagerProxy.Current == null) {
                throw new InvalidOperationException("Cannot create a SystemStatusForm before the current UserManager has been initialized.");
            }
            if (DeviceTracker.Current == null) {
                throw new InvalidOperationException("Cannot create a SystemStatusForm before the current DeviceTracker has been initialized.");
            }
            if (ExperimentTracker.Current == null) {
                throw new InvalidOperationException("Cannot create a SystemStatusForm before the current ExperimentTracker has been initialized.");
            }
            if (DomainLoginTracker.Current == null) {
                throw new InvalidOperationException("Cannot create a SystemStatusForm before the current DomainLoginTracker has been initialized.");
            }

            // Must run after InitializeComponent. The placeholder panel only marks a position, so
            // its bounds are kept and the panel is disposed; the real status control is created at
            // these bounds once a device is known.
            thermostatStatusBounds = thermostatTplPanel.Bounds; thermostatTplPanel.Dispose();

            // Index 0 takes the designer's channel 1 controls, and so on up to index 3 for channel
            // 4.
            channelStatusBounds[0] = ch1TplPanel.Bounds;        ch1TplPanel.Dispose();
            channelLockPictureBoxes[0] = channel1LockPictureBox;
            channelLockOwnerLabels[0] = ch1LockOwnerLabel;
            channelNameLabels[0] = ch1NameLabel;
            channelNotFoundLabels[0] = channel1NotFoundLabel;

            channelStatusBounds[1] = ch2TplPanel.Bounds;        ch2TplPanel.Dispose();
            channelLockPictureBoxes[1] = channel2LockPictureBox;
            channelLockOwnerLabels[1] = ch2LockOwnerLabel;
            channelNameLabels[1] = ch2NameLabel;
            channelNotFoundLabels[1] = channel2NotFoundLabel;

            channelStatusBounds[2] = ch3TplPanel.Bounds;        ch3TplPanel.Dispose();
            channelLockPictureBoxes[2] = channel3LockPictureBox;
            channelLockOwnerLabels[2] = ch3LockOwnerLabel;
            channelNameLabels[2] = ch3NameLabel;
            channelNotFoundLabels[2] = channel3NotFoundLabel;

            channelStatusBounds[3] = ch4TplPanel.Bounds;        ch4TplPanel.Dispose();
            channelLockPictureBoxes[3] = channel4LockPictureBox;
            channelLockOwnerLabels[3] = ch4LockOwnerLabel;
            channelNameLabels[3] = ch4NameLabel;
            channelNotFoundLabels[3] = channel4NotFoundLabel;

            singleChannelBounds = singleChannelTplPanel.Bounds; singleChannelTplPanel.Dispose();

            DisplayStateTracker.TrackForm(this);

            dbgLogger.Info("Getting logged in users.");
            string[] loggedInUsers = DomainLoginTracker.Current.GetLoggedInUsers();
            dbgLogger.Info("Logged in users retrieved.");
            // Names are joined one per line. For example {"u1","u2"} becomes "u1", a newline, then
            // "u2". An empty result shows "(none)".
            if (loggedInUsers.Length > 0) {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < loggedInUsers.Length; i++) {
                    if (i > 0) {
                        sb.Append(Environment.NewLine);
                    }
                    sb.Append(loggedInUsers[i]);
                }

                loggedInUsersLabel.Text = sb.ToString();
            } else {
                loggedInUsersLabel.Text = "(none)";
            }

            // Every device field is still null, so no device branch finds a change. The call only
            // brings the single-channel panel to the front, and the not-found labels stay visible
            // as the designer set them.
            UpdateStatusControls(null, new Device[NumChannels], null);

            // Raised at the end of construction with this form as sender.
            if (LoginFormShown != null) {
                LoginFormShown(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Null until PerformLogin succeeds; each call to PerformLogin clears it first.
        /// </summary>
        public LoginSession Session { get { return session; } }

        /// <summary>
        /// Returns true as soon as LoginUser succeeds. An unreachable server, a denied access or
        /// any other non-fatal error shows a message and returns false. An expired password opens
        /// NewPasswordForm: OK retries with the new password as the fourth argument, Cancel ends
        /// the loop with false. Fatal exceptions are rethrown.
        /// </summary>
        private bool PerformLogin() {
            UserManagerProxy userManager = UserManagerProxy.Current;

            if (userManager == null) {
                throw new InvalidOperationException("UserManager has not been assigned.");
            }

            // Cleared so a failed login leaves Session null rather than keeping an earlier
            // session.
            session = null;
            string newPassword = null;
            bool passwordExpired;

            do {
                // Reset on every pass, so only a new PasswordExpiredException starts another
                // round.
                passwordExpired = false;
                try {
                    session = UserManagerProxy.LoginUser(userManager, UserName, Password, newPassword);
                    return true;
                } catch (ProxyDisconnectedException) {
                    MessageBox.Show(this, string.Format("Failed to login since the security server cannot be reached. Make sure that security is correctly configured and that the security server is running."),
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } catch (PasswordExpiredException) {
                    // If the new-password dialog is cancelled, the loop ends and the login
                    // fails.
                    passwordExpired = true;
                } catch (UnauthorizedAccessException accessEx) {
                    MessageBox.Show(this, string.Format(accessEx.Message), LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } catch (Exception ex) {
                    // Fatal exceptions propagate instead of being shown as a login failure.
                    if (ExceptionManager.IsFatalException(ex)) {
                        throw;
                    }
                    MessageBox.Show(this, string.Format("Failed to login in user '{0}' due to an unknown error.\r\n{1}", UserName, ex.Message),
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Only reached after an expiry. The form is disposed by the using block whether or
                // not the user confirms.
                if (passwordExpired) {
                    using (NewPasswordForm frm = new NewPasswordForm()) {
                        if (frm.ShowDialog(this) == DialogResult.OK) {
                            newPassword = frm.Password;
                        } else {
                            // Clearing the flag ends the do-while, so the method returns false.
                            passwordExpired = false;
                        }
                    }
                }
            } while (passwordExpired);

            // Reached after any failure that showed a message, or after a cancelled password
            // change.
            return false;
        }

        /// <summary>
        /// Only the first paint of this instance posts PerformStartup. BeginInvoke queues it to run
        /// after the current paint finishes, not inside OnPaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            if (firstPaint) {
                BeginInvoke(new MethodInvoker(PerformStartup)); // Start the warning message the first time the message pump is idle.
                // Cleared right after posting so later repaints do not queue the startup again.
                firstPaint = false;
            }
        }

        private bool firstPaint = true;

        /// <summary>
        /// Turns off the wait and warning LEDs, turns on the OK LED and turns the monitor on. The
        /// warning dialog appears only when the last shutdown was not Normal and the static
        /// Embedded.ShutDownWarningShown flag is still unset.
        /// </summary>
        private void PerformStartup() {
            SystemControl.Current.setWaitLed(false);
            SystemControl.Current.setWarningLed(false);
            SystemControl.Current.setOkLed(true);
            SystemControl.Current.setMonitorPower(true);

            if (!Embedded.ShutDownWarningShown && SystemControl.Current.GetLastShutDownType() != ShutDownType.Normal) {
                // Set before ShowDialog, so other forms created later in this process skip the
                // warning.
                Embedded.ShutDownWarningShown = true;
                WarningForm warningForm = new WarningForm(false);
                warningForm.TopMost = true;
                warningForm.ShowDialog();
            }
        }
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
            // Removes the handlers added in OnHandleCreated. A new delegate instance removes the
            // old one because delegates compare by target and method.
            if (disposing) {

                DeviceTracker.Current.DeviceSetChanged -= new System.EventHandler(this.Current_DeviceSetChanged);
                ExperimentTracker.Current.ExperimentSetChanged -= new System.EventHandler(this.Current_ExperimentSetChanged);
                
                // Stops the tracker that OnHandleCreated started.
                ServerConnectionTracker.Current.Stop(); // Stop the tracker

                if (components != null) {
                    components.Dispose();
                }

                // Raised from Dispose, so handlers run when the form is disposed, not merely
                // hidden.
                if (LoginFormClosed != null) {
                    LoginFormClosed(this, EventArgs.Empty);
                }
            }
			
			base.Dispose( disposing );
		}
		
		#endregion

        /// <summary>
        /// Both are read from the edit boxes on each login attempt, including retries after a
        /// password change.
        /// </summary>
        public string UserName { get { return userNameEdit.Text; } }
        public string Password { get { return passwordEdit.Text; } }

        /// <summary>
        /// The connection tracker starts before the first device query. Each subscription is made
        /// before its initial read, so a set change after subscribing still triggers a refresh.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);

            ServerConnectionTracker.Current.Start(); // Start connection to hardware server

            DeviceTracker.Current.DeviceSetChanged += new System.EventHandler(this.Current_DeviceSetChanged);
            InitializeDevices();

            ExperimentTracker.Current.ExperimentSetChanged += new System.EventHandler(this.Current_ExperimentSetChanged);
            UpdateExperiments();
        }

        /// <summary>
        /// Takes the first TAM3ThermostatDevice in the tracker's list. Four contained devices
        /// select the multi-channel layout: each device found in that contained list that is a
        /// TAM3CalorimeterDevice or MultiCalorimeterDevice goes into the slot of its position in
        /// the list. Any other count selects the single-channel layout and uses the first
        /// MultiCalorimeterDevice among all devices. With no thermostat, every slot stays null and
        /// isSingleChannel keeps its previous value.
        /// </summary>
        private void InitializeDevices() {
            Device[] allDevices = DeviceTracker.Current.GetDevices();

            TAM3ThermostatDevice newThermostatDevice = null;
            Device[] newChannelDevices = new Device[NumChannels];
            MultiCalorimeterDevice newMultiCalorimeterDevice = null;

            for (int i = 0; i < allDevices.Length; i++) {
                Device device = allDevices[i];
                if (device is TAM3ThermostatDevice) {
                    newThermostatDevice = (TAM3ThermostatDevice)device;
                    break;
                }
            }

            if (newThermostatDevice != null) {
                Device[] childDevices = ContainedDeviceCacher.GetContainedDevices(newThermostatDevice);
                if (childDevices.Length == NumChannels) {
                    isSingleChannel = false;
                    // The thermostat contains four devices, so we assume that it is a multi-channel thermostat
                    for (int i = 0; i < allDevices.Length; i++) {
                        Device device = allDevices[i];
                        // The device's position in the contained list picks its slot. For example,
                        // a calorimeter at position 2 appears in the channel 3 controls.
                        int childIndex = ArrayUtilities.IndexOf(childDevices, device, true);
                        if (childIndex >= 0) {
                            if (device is TAM3CalorimeterDevice || device is MultiCalorimeterDevice) {
                                newChannelDevices[childIndex] = device;
                            }
                        }
                    }
                } else {
                    isSingleChannel = true;
                    // The thermostat contains one or more devices, so we assume that it is a single-channel thermostat and 
                    // that the devices are MultiCalorimeterDevices
                    for (int i = 0; i < allDevices.Length; i++) {
                        Device device = allDevices[i];
                        if (device is MultiCalorimeterDevice) {
                            newMultiCalorimeterDevice = (MultiCalorimeterDevice)device;
                            break;
                        }
                    }
                }
            }

            UpdateStatusControls(newThermostatDevice, newChannelDevices, newMultiCalorimeterDevice);
        }

        /// <summary>
        /// Rebuilds the wrapper list to match the tracker. A wrapper whose Experiment equals a
        /// current one is moved to the new array, and its old slot is nulled so it is neither
        /// matched twice nor disposed. Wrappers left in the old array are disposed. New experiments
        /// get new wrappers.
        /// </summary>
        private void UpdateExperiments() {
            if (ExperimentTracker.Current == null) {
                throw new InvalidOperationException("The current ExperimentTracker has not been initialized.");
            }

            Experiment[] experiments = ExperimentTracker.Current.GetExperiments();
            ExperimentInfo[] newExperimentInfos = new ExperimentInfo[experiments.Length];

            try {
                for (int i = 0; i < experiments.Length; i++) {
                    Experiment experiment = experiments[i];
                    for (int j = 0; j < experimentInfos.Length; j++) {
                        // Nulled slots are skipped here. This also covers null slots left in an
                        // array that was only partly filled when a wrapper constructor threw.
                        if (experimentInfos[j] != null && experimentInfos[j].Experiment == experiment) {
                            newExperimentInfos[i] = experimentInfos[j];
                            experimentInfos[j] = null;
                            break;
                        }
                    }

                    if (newExperimentInfos[i] == null) {
                        newExperimentInfos[i] = new ExperimentInfo(this, experiment);
                    }
                }
            } finally {
                for (int i = 0; i < experimentInfos.Length; i++) {
                    if (experimentInfos[i] != null) {
                        experimentInfos[i].Dispose();
                    }
                }

                experimentInfos = newExperimentInfos;
            }

            // Builds an RTF fragment: a bold name, a line break, then an italic operator, with two
            // line breaks between experiments. For experiments E1 by op1 and E2 by op2 the text is
            // {\b E1\line}{\i op1}\line\line {\b E2\line}{\i op2}.
            if (experimentInfos.Length > 0) {
                StringBuilder experimentInfoText = new StringBuilder();

                for (int i = 0; i < experimentInfos.Length; i++) {
                    if (i > 0) {
                        experimentInfoText.Append(@"\line\line ");
                    }
                    experimentInfoText.Append(@"{\b ");
                    experimentInfoText.Append(experimentInfos[i].Name);
                    experimentInfoText.Append(@"\line");
                    experimentInfoText.Append(@"}{\i ");
                    experimentInfoText.Append(experimentInfos[i].ExperimentOperator);
                    experimentInfoText.Append("}");
                }

                experimentsLabel.RTF = experimentInfoText.ToString();
            } else {
                experimentsLabel.RTF = @"\i (none)";
            }
        }

        /// <summary>
        /// Only called with a non-null MultiCalorimeterDevice. Any other device type throws
        /// ArgumentException.
        /// </summary>
        private Control CreateSingleChannelStatusControl(Device device) {
            if (device is MultiCalorimeterDevice) {
                return new MiniCalorimetersStatusControl((MultiCalorimeterDevice)device);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// MultiCalorimeterDevice is tested first. A device that is neither type throws
        /// ArgumentException.
        /// </summary>
        private Control CreateChannelStatusControl(Device device) {
            if (device is MultiCalorimeterDevice) {
                return new MiniCalorimetersChannelStatusControl((MultiCalorimeterDevice)device);
            } else if (device is TAM3CalorimeterDevice) {
                return new CalorimeterStatusControl((TAM3CalorimeterDevice)device);
            }

            throw new ArgumentException();
        }

        /// <summary>
        /// A null cache counts as Unlocked, which clears the image and hides the owner label.
        /// Otherwise the owners are listed in parentheses, joined by the culture's list separator
        /// and a space, for example "(N1, N2)" when that separator is a comma. An ID that cannot be
        /// resolved shows "(unknown)".
        /// </summary>
        private void UpdateLockPicture(PictureBox lockPictureBox, Label lockOwnerLabel, DeviceCache deviceCache) {
            DeviceLockState lockState = deviceCache != null ? deviceCache.LockState : DeviceLockState.Unlocked;

            if (lockState != DeviceLockState.Unlocked) {
                UserId[] ownerIds = deviceCache.Device.GetDeviceLockOwners();
                // With no owners the label is hidden, but the lock image below is still set.
                if (ownerIds.Length > 0) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("(");
                    for (int i = 0; i < ownerIds.Length; i++) {
                        if (i > 0) {
                            sb.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ");
                        }

                        DomainEntityInfo userInfo = UserManagerProxy.Current.GetDomainEntityInfo(ownerIds[i]);
                        if (userInfo != null) {
                            sb.Append(userInfo.Name);
                        } else {
                            sb.Append("(unknown)");
                        }
                    }
                    sb.Append(")");

                    lockOwnerLabel.Text = sb.ToString();
                    lockOwnerLabel.Visible = true;
                } else {
                    lockOwnerLabel.Visible = false;
                }

                if (lockState == DeviceLockState.LockClaimedSelf || lockState == DeviceLockState.LockClaimedByOther) {
                    lockPictureBox.Image = FullLockImage;
                } else {
                    lockPictureBox.Image = PartialLockImage;
                }
            } else {
                lockPictureBox.Image = null;
                lockOwnerLabel.Visible = false;
            }
        }

        /// <summary>
        /// Each argument is compared by reference with the device currently shown, and only changed
        /// parts are rebuilt. A rebuild disposes the old status control, loads the device cache,
        /// sets the name and not-found labels, creates a control at the saved bounds and adds it to
        /// its parent. The parent is the form for the thermostat, singleChannelPanel for the single
        /// channel and channelsPanel for channels. Lock pictures are only refreshed when their
        /// device changes.
        /// </summary>
        private void UpdateStatusControls(TAM3ThermostatDevice newThermostatDevice, Device[] newChannelDevices, MultiCalorimeterDevice newMultiCalorimeterDevice) {
            dbgLogger.Info("UpdateStatusControls");

            if (thermostatDevice != newThermostatDevice) {
                dbgLogger.Info("New thermostat device");

                if (thermostatStatusControl != null) {
                    thermostatStatusControl.Dispose();
                }
                thermostatStatusControl = null;

                thermostatDevice = newThermostatDevice;
                if (thermostatDevice != null) {
                    // The cast assumes the cache manager returns a ThermostatDeviceCache for a
                    // thermostat; any other type throws InvalidCastException.
                    thermostatDeviceCache = (ThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(thermostatDevice);
                    thermostatNameLabel.Text = thermostatDevice.Name;
                    thermostatNotFoundLabel.Visible = false;

                    thermostatStatusControl = new ThermostatStatusControl(thermostatDevice);
                    thermostatStatusControl.Bounds = thermostatStatusBounds;
                    Controls.Add(thermostatStatusControl);
                } else {
                    thermostatNameLabel.Text = "";
                    thermostatNotFoundLabel.Visible = true;
                    thermostatDeviceCache = null;
                }

                UpdateLockPicture(thermostatLockPictureBox, thermostatLockOwnerLabel, thermostatDeviceCache);
            }

            if (multiCalorimeterDevice != newMultiCalorimeterDevice) {
                dbgLogger.Info("New multicalorimeter device");

                multiCalorimeterDevice = newMultiCalorimeterDevice;
                if (multiCalorimeterDevice != null) {

                    if (singleChannelStatusControl != null) {
                        singleChannelStatusControl.Dispose();
                    }
                    singleChannelStatusControl = null;

                    singleChannelDeviceCache = DeviceCacheManager.GetDeviceCache(multiCalorimeterDevice);
                    // The name comes from the device cache here, while the thermostat and channel
                    // branches use the device's own Name.
                    singleChannelNameLabel.Text = singleChannelDeviceCache.Name;
                    singleChannelNotFound.Visible = false;

                    singleChannelStatusControl = CreateSingleChannelStatusControl(multiCalorimeterDevice);
                    singleChannelStatusControl.Bounds = singleChannelBounds;
                    singleChannelPanel.Controls.Add(singleChannelStatusControl);

                    UpdateLockPicture(singleChannelLockPictureBox, singleChannelLockOwner, singleChannelDeviceCache);
                } else {
                    singleChannelNotFound.Visible = true;
                }
            }

            // Callers always pass NumChannels entries, matching channelDevices.
            for (int i = 0; i < newChannelDevices.Length; i++) {
                if (newChannelDevices[i] != channelDevices[i]) {
                    dbgLogger.Info("New channel device");

                    if (channelStatusControls[i] != null) {
                        channelStatusControls[i].Dispose();
                    }
                    channelStatusControls[i] = null;

                    channelDevices[i] = newChannelDevices[i];

                    if (channelDevices[i] != null) {
                        channelDeviceCaches[i] = DeviceCacheManager.GetDeviceCache(channelDevices[i]);
                        channelNameLabels[i].Text = channelDevices[i].Name;
                        channelNotFoundLabels[i].Visible = false;

                        channelStatusControls[i] = CreateChannelStatusControl(channelDevices[i]);
                        channelStatusControls[i].Bounds = channelStatusBounds[i];
                        channelsPanel.Controls.Add(channelStatusControls[i]);
                    } else {
                        channelNameLabels[i].Text = "";
                        channelNotFoundLabels[i].Visible = true;

                        channelDeviceCaches[i] = null;
                    }

                    UpdateLockPicture(channelLockPictureBoxes[i], channelLockOwnerLabels[i], channelDeviceCaches[i]);
                }
            }

            // Both panels share the same location and size, so whichever is brought to front is
            // the one seen.
            if (isSingleChannel) {
                singleChannelPanel.BringToFront();
            } else {
                channelsPanel.BringToFront();
            }

            dbgLogger.Info("UpdateStatusControls end.");
        }

        /// <summary>
        /// Designer layout. The *TplPanel panels only mark where status controls go; the
        /// constructor disposes them after reading their bounds.
        /// </summary>
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.loggedInUsersLabel = new System.Windows.Forms.Label();
            this.ch3NameLabel = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.ch4NameLabel = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.userNameEdit = new DevExpress.XtraEditors.TextEdit();
            this.label15 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.shutDownButton = new DevExpress.XtraEditors.SimpleButton();
            this.loginButton = new DevExpress.XtraEditors.SimpleButton();
            this.passwordEdit = new DevExpress.XtraEditors.TextEdit();
            this.label21 = new System.Windows.Forms.Label();
            this.securitySettingsLink = new System.Windows.Forms.LinkLabel();
            this.channel4LockPictureBox = new System.Windows.Forms.PictureBox();
            this.channel3LockPictureBox = new System.Windows.Forms.PictureBox();
            this.ch1NameLabel = new System.Windows.Forms.Label();
            this.ch2NameLabel = new System.Windows.Forms.Label();
            this.label30 = new System.Windows.Forms.Label();
            this.thermostatNameLabel = new System.Windows.Forms.Label();
            this.thermostatLockPictureBox = new System.Windows.Forms.PictureBox();
            this.channel1LockPictureBox = new System.Windows.Forms.PictureBox();
            this.channel2LockPictureBox = new System.Windows.Forms.PictureBox();
            this.thermostatLockOwnerLabel = new System.Windows.Forms.Label();
            this.thermostatTplPanel = new System.Windows.Forms.Panel();
            this.ch1TplPanel = new System.Windows.Forms.Panel();
            this.ch3TplPanel = new System.Windows.Forms.Panel();
            this.ch2TplPanel = new System.Windows.Forms.Panel();
            this.ch4TplPanel = new System.Windows.Forms.Panel();
            this.channelsPanel = new System.Windows.Forms.Panel();
            this.ch4LockOwnerLabel = new System.Windows.Forms.Label();
            this.ch2LockOwnerLabel = new System.Windows.Forms.Label();
            this.ch3LockOwnerLabel = new System.Windows.Forms.Label();
            this.channel4NotFoundLabel = new System.Windows.Forms.Label();
            this.channel1NotFoundLabel = new System.Windows.Forms.Label();
            this.channel2NotFoundLabel = new System.Windows.Forms.Label();
            this.channel3NotFoundLabel = new System.Windows.Forms.Label();
            this.ch1LockOwnerLabel = new System.Windows.Forms.Label();
            this.thermostatNotFoundLabel = new System.Windows.Forms.Label();
            this.experimentsLabel = new GaltaVan.UI.RichTextLabel();
            this.singleChannelPanel = new System.Windows.Forms.Panel();
            this.singleChannelNotFound = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.singleChannelTplPanel = new System.Windows.Forms.Panel();
            this.singleChannelLockOwner = new System.Windows.Forms.Label();
            this.singleChannelLockPictureBox = new System.Windows.Forms.PictureBox();
            this.singleChannelNameLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.userNameEdit.Properties)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.passwordEdit.Properties)).BeginInit();
            this.channelsPanel.SuspendLayout();
            this.singleChannelPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(316, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(140, 26);
            this.label1.TabIndex = 0;
            this.label1.Text = "Thermostat";
            // 
            // label3
            // 
            this.label3.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(8, 260);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(236, 26);
            this.label3.TabIndex = 2;
            this.label3.Text = "Logged in users:";
            // 
            // loggedInUsersLabel
            // 
            this.loggedInUsersLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.loggedInUsersLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.loggedInUsersLabel.Location = new System.Drawing.Point(8, 286);
            this.loggedInUsersLabel.Name = "loggedInUsersLabel";
            this.loggedInUsersLabel.Size = new System.Drawing.Size(236, 210);
            this.loggedInUsersLabel.TabIndex = 3;
            // 
            // ch3NameLabel
            // 
            this.ch3NameLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch3NameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch3NameLabel.Location = new System.Drawing.Point(368, 24);
            this.ch3NameLabel.Name = "ch3NameLabel";
            this.ch3NameLabel.Size = new System.Drawing.Size(196, 24);
            this.ch3NameLabel.TabIndex = 58;
            // 
            // label20
            // 
            this.label20.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label20.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label20.Location = new System.Drawing.Point(368, 0);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(102, 24);
            this.label20.TabIndex = 54;
            this.label20.Text = "Channel 3";
            // 
            // label10
            // 
            this.label10.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new System.Drawing.Point(0, 0);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(98, 24);
            this.label10.TabIndex = 59;
            this.label10.Text = "Channel 1";
            // 
            // label12
            // 
            this.label12.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label12.Location = new System.Drawing.Point(0, 254);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(102, 24);
            this.label12.TabIndex = 61;
            this.label12.Text = "Channel 2";
            // 
            // ch4NameLabel
            // 
            this.ch4NameLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch4NameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch4NameLabel.Location = new System.Drawing.Point(368, 278);
            this.ch4NameLabel.Name = "ch4NameLabel";
            this.ch4NameLabel.Size = new System.Drawing.Size(196, 24);
            this.ch4NameLabel.TabIndex = 65;
            // 
            // label14
            // 
            this.label14.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label14.Location = new System.Drawing.Point(368, 254);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(100, 24);
            this.label14.TabIndex = 64;
            this.label14.Text = "Channel 4";
            // 
            // userNameEdit
            // 
            this.userNameEdit.EditValue = "";
            this.userNameEdit.Location = new System.Drawing.Point(98, 44);
            this.userNameEdit.Name = "userNameEdit";
            this.userNameEdit.Size = new System.Drawing.Size(160, 20);
            this.userNameEdit.TabIndex = 66;
            this.userNameEdit.EditValueChanged += new System.EventHandler(this.textEdit1_EditValueChanged);
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(4, 72);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(76, 16);
            this.label15.TabIndex = 68;
            this.label15.Text = "Password:";
            this.label15.Click += new System.EventHandler(this.label15_Click);
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(4, 46);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(76, 16);
            this.label16.TabIndex = 67;
            this.label16.Text = "Username:";
            this.label16.Click += new System.EventHandler(this.label16_Click);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.LightSlateGray;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.shutDownButton);
            this.panel1.Controls.Add(this.loginButton);
            this.panel1.Controls.Add(this.passwordEdit);
            this.panel1.Controls.Add(this.label21);
            this.panel1.Controls.Add(this.label15);
            this.panel1.Controls.Add(this.label16);
            this.panel1.Controls.Add(this.userNameEdit);
            this.panel1.Location = new System.Drawing.Point(8, 8);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(270, 132);
            this.panel1.TabIndex = 69;
            // 
            // shutDownButton
            // 
            this.shutDownButton.Location = new System.Drawing.Point(180, 98);
            this.shutDownButton.Name = "shutDownButton";
            this.shutDownButton.TabIndex = 72;
            this.shutDownButton.Text = "Shutdown";
            this.shutDownButton.Click += new System.EventHandler(this.shutDownButton_Click);
            // 
            // loginButton
            // 
            this.loginButton.Location = new System.Drawing.Point(98, 98);
            this.loginButton.Name = "loginButton";
            this.loginButton.TabIndex = 71;
            this.loginButton.Text = "Login";
            this.loginButton.Click += new System.EventHandler(this.loginButton_Click);
            // 
            // passwordEdit
            // 
            this.passwordEdit.EditValue = "";
            this.passwordEdit.Location = new System.Drawing.Point(98, 70);
            this.passwordEdit.Name = "passwordEdit";
            this.passwordEdit.Properties.PasswordChar = '*';
            this.passwordEdit.Properties.StyleBorder = new DevExpress.Utils.ViewStyle("ControlStyleBorder", null, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))), "", ((DevExpress.Utils.StyleOptions)(1023)), false, false, false, DevExpress.Utils.HorzAlignment.Default, DevExpress.Utils.VertAlignment.Center, null, System.Drawing.SystemColors.Control, System.Drawing.SystemColors.Desktop);
            this.passwordEdit.Size = new System.Drawing.Size(160, 20);
            this.passwordEdit.TabIndex = 70;
            // 
            // label21
            // 
            this.label21.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label21.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label21.Location = new System.Drawing.Point(6, 4);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(116, 24);
            this.label21.TabIndex = 69;
            this.label21.Text = "Login";
            // 
            // securitySettingsLink
            // 
            this.securitySettingsLink.Location = new System.Drawing.Point(8, 742);
            this.securitySettingsLink.Name = "securitySettingsLink";
            this.securitySettingsLink.Size = new System.Drawing.Size(174, 16);
            this.securitySettingsLink.TabIndex = 70;
            this.securitySettingsLink.TabStop = true;
            this.securitySettingsLink.Text = "Change security settings";
            this.securitySettingsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.securitySettingsLink_LinkClicked);
            // 
            // channel4LockPictureBox
            // 
            this.channel4LockPictureBox.Location = new System.Drawing.Point(476, 259);
            this.channel4LockPictureBox.Name = "channel4LockPictureBox";
            this.channel4LockPictureBox.Size = new System.Drawing.Size(32, 15);
            this.channel4LockPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.channel4LockPictureBox.TabIndex = 71;
            this.channel4LockPictureBox.TabStop = false;
            // 
            // channel3LockPictureBox
            // 
            this.channel3LockPictureBox.Location = new System.Drawing.Point(476, 5);
            this.channel3LockPictureBox.Name = "channel3LockPictureBox";
            this.channel3LockPictureBox.Size = new System.Drawing.Size(32, 15);
            this.channel3LockPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.channel3LockPictureBox.TabIndex = 74;
            this.channel3LockPictureBox.TabStop = false;
            // 
            // ch1NameLabel
            // 
            this.ch1NameLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch1NameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch1NameLabel.Location = new System.Drawing.Point(0, 24);
            this.ch1NameLabel.Name = "ch1NameLabel";
            this.ch1NameLabel.Size = new System.Drawing.Size(196, 24);
            this.ch1NameLabel.TabIndex = 80;
            // 
            // ch2NameLabel
            // 
            this.ch2NameLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch2NameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch2NameLabel.Location = new System.Drawing.Point(0, 278);
            this.ch2NameLabel.Name = "ch2NameLabel";
            this.ch2NameLabel.Size = new System.Drawing.Size(196, 24);
            this.ch2NameLabel.TabIndex = 84;
            // 
            // label30
            // 
            this.label30.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label30.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label30.Location = new System.Drawing.Point(8, 506);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(236, 26);
            this.label30.TabIndex = 89;
            this.label30.Text = "Running experiments:";
            // 
            // thermostatNameLabel
            // 
            this.thermostatNameLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.thermostatNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.thermostatNameLabel.Location = new System.Drawing.Point(316, 36);
            this.thermostatNameLabel.Name = "thermostatNameLabel";
            this.thermostatNameLabel.Size = new System.Drawing.Size(196, 24);
            this.thermostatNameLabel.TabIndex = 101;
            // 
            // thermostatLockPictureBox
            // 
            this.thermostatLockPictureBox.Location = new System.Drawing.Point(464, 16);
            this.thermostatLockPictureBox.Name = "thermostatLockPictureBox";
            this.thermostatLockPictureBox.Size = new System.Drawing.Size(32, 15);
            this.thermostatLockPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.thermostatLockPictureBox.TabIndex = 102;
            this.thermostatLockPictureBox.TabStop = false;
            // 
            // channel1LockPictureBox
            // 
            this.channel1LockPictureBox.Location = new System.Drawing.Point(108, 5);
            this.channel1LockPictureBox.Name = "channel1LockPictureBox";
            this.channel1LockPictureBox.Size = new System.Drawing.Size(32, 15);
            this.channel1LockPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.channel1LockPictureBox.TabIndex = 103;
            this.channel1LockPictureBox.TabStop = false;
            // 
            // channel2LockPictureBox
            // 
            this.channel2LockPictureBox.Location = new System.Drawing.Point(108, 259);
            this.channel2LockPictureBox.Name = "channel2LockPictureBox";
            this.channel2LockPictureBox.Size = new System.Drawing.Size(32, 15);
            this.channel2LockPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.channel2LockPictureBox.TabIndex = 104;
            this.channel2LockPictureBox.TabStop = false;
            // 
            // thermostatLockOwnerLabel
            // 
            this.thermostatLockOwnerLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.thermostatLockOwnerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.thermostatLockOwnerLabel.Location = new System.Drawing.Point(498, 14);
            this.thermostatLockOwnerLabel.Name = "thermostatLockOwnerLabel";
            this.thermostatLockOwnerLabel.Size = new System.Drawing.Size(494, 18);
            this.thermostatLockOwnerLabel.TabIndex = 107;
            this.thermostatLockOwnerLabel.Visible = false;
            // 
            // thermostatTplPanel
            // 
            this.thermostatTplPanel.Location = new System.Drawing.Point(318, 62);
            this.thermostatTplPanel.Name = "thermostatTplPanel";
            this.thermostatTplPanel.Size = new System.Drawing.Size(688, 186);
            this.thermostatTplPanel.TabIndex = 108;
            // 
            // ch1TplPanel
            // 
            this.ch1TplPanel.Location = new System.Drawing.Point(0, 48);
            this.ch1TplPanel.Name = "ch1TplPanel";
            this.ch1TplPanel.Size = new System.Drawing.Size(320, 190);
            this.ch1TplPanel.TabIndex = 109;
            // 
            // ch3TplPanel
            // 
            this.ch3TplPanel.Location = new System.Drawing.Point(368, 48);
            this.ch3TplPanel.Name = "ch3TplPanel";
            this.ch3TplPanel.Size = new System.Drawing.Size(320, 190);
            this.ch3TplPanel.TabIndex = 110;
            // 
            // ch2TplPanel
            // 
            this.ch2TplPanel.Location = new System.Drawing.Point(0, 304);
            this.ch2TplPanel.Name = "ch2TplPanel";
            this.ch2TplPanel.Size = new System.Drawing.Size(320, 190);
            this.ch2TplPanel.TabIndex = 111;
            // 
            // ch4TplPanel
            // 
            this.ch4TplPanel.Location = new System.Drawing.Point(368, 304);
            this.ch4TplPanel.Name = "ch4TplPanel";
            this.ch4TplPanel.Size = new System.Drawing.Size(320, 190);
            this.ch4TplPanel.TabIndex = 112;
            // 
            // channelsPanel
            // 
            this.channelsPanel.Controls.Add(this.ch4LockOwnerLabel);
            this.channelsPanel.Controls.Add(this.ch2LockOwnerLabel);
            this.channelsPanel.Controls.Add(this.ch3LockOwnerLabel);
            this.channelsPanel.Controls.Add(this.channel4NotFoundLabel);
            this.channelsPanel.Controls.Add(this.channel1NotFoundLabel);
            this.channelsPanel.Controls.Add(this.channel2NotFoundLabel);
            this.channelsPanel.Controls.Add(this.channel3NotFoundLabel);
            this.channelsPanel.Controls.Add(this.ch1TplPanel);
            this.channelsPanel.Controls.Add(this.ch4TplPanel);
            this.channelsPanel.Controls.Add(this.ch3NameLabel);
            this.channelsPanel.Controls.Add(this.ch1NameLabel);
            this.channelsPanel.Controls.Add(this.label20);
            this.channelsPanel.Controls.Add(this.ch2NameLabel);
            this.channelsPanel.Controls.Add(this.label12);
            this.channelsPanel.Controls.Add(this.ch4NameLabel);
            this.channelsPanel.Controls.Add(this.label14);
            this.channelsPanel.Controls.Add(this.ch2TplPanel);
            this.channelsPanel.Controls.Add(this.ch3TplPanel);
            this.channelsPanel.Controls.Add(this.label10);
            this.channelsPanel.Controls.Add(this.channel1LockPictureBox);
            this.channelsPanel.Controls.Add(this.channel2LockPictureBox);
            this.channelsPanel.Controls.Add(this.channel4LockPictureBox);
            this.channelsPanel.Controls.Add(this.channel3LockPictureBox);
            this.channelsPanel.Controls.Add(this.ch1LockOwnerLabel);
            this.channelsPanel.Location = new System.Drawing.Point(318, 256);
            this.channelsPanel.Name = "channelsPanel";
            this.channelsPanel.Size = new System.Drawing.Size(688, 496);
            this.channelsPanel.TabIndex = 113;
            // 
            // ch4LockOwnerLabel
            // 
            this.ch4LockOwnerLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch4LockOwnerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch4LockOwnerLabel.Location = new System.Drawing.Point(518, 257);
            this.ch4LockOwnerLabel.Name = "ch4LockOwnerLabel";
            this.ch4LockOwnerLabel.Size = new System.Drawing.Size(164, 18);
            this.ch4LockOwnerLabel.TabIndex = 121;
            this.ch4LockOwnerLabel.Visible = false;
            // 
            // ch2LockOwnerLabel
            // 
            this.ch2LockOwnerLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch2LockOwnerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch2LockOwnerLabel.Location = new System.Drawing.Point(142, 257);
            this.ch2LockOwnerLabel.Name = "ch2LockOwnerLabel";
            this.ch2LockOwnerLabel.Size = new System.Drawing.Size(218, 18);
            this.ch2LockOwnerLabel.TabIndex = 120;
            this.ch2LockOwnerLabel.Visible = false;
            // 
            // ch3LockOwnerLabel
            // 
            this.ch3LockOwnerLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch3LockOwnerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch3LockOwnerLabel.Location = new System.Drawing.Point(518, 3);
            this.ch3LockOwnerLabel.Name = "ch3LockOwnerLabel";
            this.ch3LockOwnerLabel.Size = new System.Drawing.Size(164, 18);
            this.ch3LockOwnerLabel.TabIndex = 119;
            this.ch3LockOwnerLabel.Visible = false;
            // 
            // channel4NotFoundLabel
            // 
            this.channel4NotFoundLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.channel4NotFoundLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.channel4NotFoundLabel.Location = new System.Drawing.Point(368, 368);
            this.channel4NotFoundLabel.Name = "channel4NotFoundLabel";
            this.channel4NotFoundLabel.Size = new System.Drawing.Size(274, 24);
            this.channel4NotFoundLabel.TabIndex = 117;
            this.channel4NotFoundLabel.Text = "(no calorimeter found in channel 4)";
            // 
            // channel1NotFoundLabel
            // 
            this.channel1NotFoundLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.channel1NotFoundLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.channel1NotFoundLabel.Location = new System.Drawing.Point(0, 116);
            this.channel1NotFoundLabel.Name = "channel1NotFoundLabel";
            this.channel1NotFoundLabel.Size = new System.Drawing.Size(274, 24);
            this.channel1NotFoundLabel.TabIndex = 114;
            this.channel1NotFoundLabel.Text = "(no calorimeter found in channel 1)";
            // 
            // channel2NotFoundLabel
            // 
            this.channel2NotFoundLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.channel2NotFoundLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.channel2NotFoundLabel.Location = new System.Drawing.Point(0, 368);
            this.channel2NotFoundLabel.Name = "channel2NotFoundLabel";
            this.channel2NotFoundLabel.Size = new System.Drawing.Size(274, 24);
            this.channel2NotFoundLabel.TabIndex = 115;
            this.channel2NotFoundLabel.Text = "(no calorimeter found in channel 2)";
            // 
            // channel3NotFoundLabel
            // 
            this.channel3NotFoundLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.channel3NotFoundLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.channel3NotFoundLabel.Location = new System.Drawing.Point(368, 116);
            this.channel3NotFoundLabel.Name = "channel3NotFoundLabel";
            this.channel3NotFoundLabel.Size = new System.Drawing.Size(274, 24);
            this.channel3NotFoundLabel.TabIndex = 116;
            this.channel3NotFoundLabel.Text = "(no calorimeter found in channel 3)";
            // 
            // ch1LockOwnerLabel
            // 
            this.ch1LockOwnerLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.ch1LockOwnerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ch1LockOwnerLabel.Location = new System.Drawing.Point(142, 3);
            this.ch1LockOwnerLabel.Name = "ch1LockOwnerLabel";
            this.ch1LockOwnerLabel.Size = new System.Drawing.Size(218, 18);
            this.ch1LockOwnerLabel.TabIndex = 118;
            this.ch1LockOwnerLabel.Visible = false;
            // 
            // thermostatNotFoundLabel
            // 
            this.thermostatNotFoundLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.thermostatNotFoundLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.thermostatNotFoundLabel.Location = new System.Drawing.Point(318, 138);
            this.thermostatNotFoundLabel.Name = "thermostatNotFoundLabel";
            this.thermostatNotFoundLabel.Size = new System.Drawing.Size(196, 24);
            this.thermostatNotFoundLabel.TabIndex = 102;
            this.thermostatNotFoundLabel.Text = "(thermostat not found)";
            // 
            // experimentsLabel
            // 
            this.experimentsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.experimentsLabel.Location = new System.Drawing.Point(8, 532);
            this.experimentsLabel.Name = "experimentsLabel";
            this.experimentsLabel.Size = new System.Drawing.Size(286, 194);
            this.experimentsLabel.TabIndex = 114;
            // 
            // singleChannelPanel
            // 
            this.singleChannelPanel.Controls.Add(this.singleChannelNotFound);
            this.singleChannelPanel.Controls.Add(this.label2);
            this.singleChannelPanel.Controls.Add(this.singleChannelTplPanel);
            this.singleChannelPanel.Controls.Add(this.singleChannelLockOwner);
            this.singleChannelPanel.Controls.Add(this.singleChannelLockPictureBox);
            this.singleChannelPanel.Controls.Add(this.singleChannelNameLabel);
            this.singleChannelPanel.Location = new System.Drawing.Point(318, 256);
            this.singleChannelPanel.Name = "singleChannelPanel";
            this.singleChannelPanel.Size = new System.Drawing.Size(688, 496);
            this.singleChannelPanel.TabIndex = 115;
            // 
            // singleChannelNotFound
            // 
            this.singleChannelNotFound.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.singleChannelNotFound.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.singleChannelNotFound.Location = new System.Drawing.Point(207, 236);
            this.singleChannelNotFound.Name = "singleChannelNotFound";
            this.singleChannelNotFound.Size = new System.Drawing.Size(274, 24);
            this.singleChannelNotFound.TabIndex = 123;
            this.singleChannelNotFound.Text = "(no calorimeters found)";
            // 
            // label2
            // 
            this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(0, -4);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(116, 26);
            this.label2.TabIndex = 122;
            this.label2.Text = "Channels";
            // 
            // singleChannelTplPanel
            // 
            this.singleChannelTplPanel.Location = new System.Drawing.Point(0, 58);
            this.singleChannelTplPanel.Name = "singleChannelTplPanel";
            this.singleChannelTplPanel.Size = new System.Drawing.Size(688, 434);
            this.singleChannelTplPanel.TabIndex = 121;
            // 
            // singleChannelLockOwner
            // 
            this.singleChannelLockOwner.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.singleChannelLockOwner.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.singleChannelLockOwner.Location = new System.Drawing.Point(166, 4);
            this.singleChannelLockOwner.Name = "singleChannelLockOwner";
            this.singleChannelLockOwner.Size = new System.Drawing.Size(218, 18);
            this.singleChannelLockOwner.TabIndex = 120;
            this.singleChannelLockOwner.Visible = false;
            // 
            // singleChannelLockPictureBox
            // 
            this.singleChannelLockPictureBox.Location = new System.Drawing.Point(132, 6);
            this.singleChannelLockPictureBox.Name = "singleChannelLockPictureBox";
            this.singleChannelLockPictureBox.Size = new System.Drawing.Size(32, 15);
            this.singleChannelLockPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.singleChannelLockPictureBox.TabIndex = 119;
            this.singleChannelLockPictureBox.TabStop = false;
            // 
            // singleChannelNameLabel
            // 
            this.singleChannelNameLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.singleChannelNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.singleChannelNameLabel.Location = new System.Drawing.Point(-2, 28);
            this.singleChannelNameLabel.Name = "singleChannelNameLabel";
            this.singleChannelNameLabel.Size = new System.Drawing.Size(430, 24);
            this.singleChannelNameLabel.TabIndex = 81;
            // 
            // SystemStatusForm3
            // 
            this.AcceptButton = this.loginButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.ClientSize = new System.Drawing.Size(1024, 768);
            this.Controls.Add(this.experimentsLabel);
            this.Controls.Add(this.thermostatNotFoundLabel);
            this.Controls.Add(this.thermostatLockOwnerLabel);
            this.Controls.Add(this.thermostatLockPictureBox);
            this.Controls.Add(this.thermostatNameLabel);
            this.Controls.Add(this.label30);
            this.Controls.Add(this.securitySettingsLink);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.loggedInUsersLabel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.thermostatTplPanel);
            this.Controls.Add(this.singleChannelPanel);
            this.Controls.Add(this.channelsPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SystemStatusForm3";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "SystemStatusForm";
            this.Load += new System.EventHandler(this.SystemStatusForm3_Load);
            ((System.ComponentModel.ISupportInitialize)(this.userNameEdit.Properties)).EndInit();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.passwordEdit.Properties)).EndInit();
            this.channelsPanel.ResumeLayout(false);
            this.singleChannelPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label30;
        /// <summary>
        /// Dispose disposes this only when it is non-null.
        /// </summary>
        private System.ComponentModel.Container components;


        private void label15_Click(object sender, EventArgs e) {

        }

        private void label16_Click(object sender, EventArgs e) {

        }

        private void textEdit1_EditValueChanged(object sender, System.EventArgs e) {

        }

        /// <summary>
        /// Set by PerformLogin and exposed through Session.
        /// </summary>
        private LoginSession session;

        private System.Windows.Forms.PictureBox channel4LockPictureBox;
        private System.Windows.Forms.PictureBox channel3LockPictureBox;
        private System.Windows.Forms.Label thermostatNameLabel;
        private System.Windows.Forms.PictureBox thermostatLockPictureBox;
        private System.Windows.Forms.PictureBox channel1LockPictureBox;
        private System.Windows.Forms.PictureBox channel2LockPictureBox;
        private System.Windows.Forms.Label ch3NameLabel;
        private System.Windows.Forms.Label ch4NameLabel;

        private void SystemStatusForm3_Load(object sender, EventArgs e) {

        }

        private TextEdit userNameEdit;
        private SimpleButton shutDownButton;
        private SimpleButton loginButton;

        /// <summary>
        /// Any device-set change triggers a full rescan and a diff through UpdateStatusControls.
        /// </summary>
        private void Current_DeviceSetChanged(object sender, EventArgs e) {
            InitializeDevices();
        }

        /// <summary>
        /// Setting DialogResult closes a form shown with ShowDialog. A failed login leaves the form
        /// open for another try.
        /// </summary>
        private void loginButton_Click(object sender, EventArgs e) {
            if (PerformLogin()) {
                this.DialogResult = DialogResult.OK;
            }
        }
        private TextEdit passwordEdit;
        private Label ch1NameLabel;
        private Label ch2NameLabel;

        private Panel thermostatTplPanel;
        private Panel ch3TplPanel;
        private Panel ch1TplPanel;
        private Panel ch2TplPanel;

        /// <summary>
        /// The thermostat currently shown. UpdateStatusControls compares it with the new one to
        /// decide whether to rebuild.
        /// </summary>
        private TAM3ThermostatDevice thermostatDevice;
        private ThermostatDeviceCache thermostatDeviceCache;

        private Rectangle thermostatStatusBounds;
        private ThermostatStatusControl thermostatStatusControl;

        private Panel channelsPanel;
        private Panel ch4TplPanel;
        private Label thermostatNotFoundLabel;
        private Label channel1NotFoundLabel;
        private Label channel2NotFoundLabel;
        private Label channel3NotFoundLabel;
        private Label channel4NotFoundLabel;
        private Label loggedInUsersLabel;

        /// <summary>
        /// The device shown in the single-channel panel, compared by reference the same way.
        /// </summary>
        private MultiCalorimeterDevice multiCalorimeterDevice;

        /// <summary>
        /// Taken from singleChannelTplPanel in the constructor.
        /// </summary>
        private Rectangle singleChannelBounds;
        private Control singleChannelStatusControl;
        private DeviceCache singleChannelDeviceCache;

        private Label ch1LockOwnerLabel;
        private Label ch3LockOwnerLabel;
        private Label ch2LockOwnerLabel;
        private Label ch4LockOwnerLabel;
        private Label thermostatLockOwnerLabel;

        private RichTextLabel experimentsLabel;

        private Panel singleChannelPanel;
        private Label singleChannelLockOwner;
        private PictureBox singleChannelLockPictureBox;
        private Panel singleChannelTplPanel;
        private Label singleChannelNameLabel;
        private Label label2;
        private Label singleChannelNotFound;
        private LinkLabel securitySettingsLink;

        private void Current_ExperimentSetChanged(object sender, EventArgs e) {
            UpdateExperiments();
        }

        /// <summary>
        /// AllowShutDown returns a permission and an optional message. When allowed, the message,
        /// or the default confirmation text if it is empty, is shown as a Yes/No question, and No
        /// cancels. When refused with a non-empty message, that message is shown and nothing else
        /// happens.
        /// </summary>
        private void shutDownButton_Click(object sender, EventArgs e) {
            string message;

            if (DomainLoginTracker.Current.AllowShutDown(out message)) {
                if (message == null || message.Length == 0) {
                    message = LabAssistantResources.GetDefaultString("mfc_shutdownConfirm");
                }

                DialogResult result = MessageBox.Show(message,
                    LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No) {
                    return;
                }
            } else if (message != null && message.Length > 0) {
                MessageBox.Show(message,
                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DomainLoginTracker.Current.PerformShutdown(DomainExitAction.ShutDown);
        }

        /// <summary>
        /// Shows the user-manager selection modally. If the new settings need a restart, the domain
        /// is restarted through PerformShutdown.
        /// </summary>
        private void securitySettingsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            using (SelectUserManagerForm frm = new SelectUserManagerForm()) {
                frm.ShowDialog();
                if (frm.NeedRestart) {
                    DomainLoginTracker.Current.PerformShutdown(DomainExitAction.Restart);
                }
            }
        }

        /// <summary>
        /// Caches an experiment's name and operator for the experiments label and keeps the name in
        /// step with the experiment's file. Each wrapper holds a FileChanged subscription until
        /// Dispose, which is why UpdateExperiments disposes wrappers it drops.
        /// </summary>
        private class ExperimentInfo: IDisposable {
            private SystemStatusForm3 owner;
            private Experiment experiment;
            private string name;
            private string experimentOperator;

            /// <summary>
            /// Subscribes before reading the name, so a later file change overwrites the initial
            /// value.
            /// </summary>
            internal ExperimentInfo(SystemStatusForm3 owner, Experiment experiment) {
                this.owner = owner;
                this.experiment = experiment;
                experiment.FileChanged.AddMainThread(experiment_FileChanged);

                name = experiment.Name;
                experimentOperator = experiment.Operator;
            }

            internal Experiment Experiment { get { return experiment; } }
            internal string Name { get { return name; } }
            internal string ExperimentOperator { get { return experimentOperator; } }

            /// <summary>
            /// Replaces the cached name with the file name without its extension. It appears in the
            /// label the next time UpdateExperiments rebuilds it.
            /// </summary>
            private void experiment_FileChanged(object sender, ExperimentFileEventArgs e) {
                name = e.File.NameWithoutExtension;
            }

            #region IDisposable Members

            /// <summary>
            /// Removes the FileChanged handler. Communication exceptions are swallowed so disposal
            /// can finish when the experiment cannot be reached; all others are rethrown.
            /// </summary>
            public void Dispose() {
                try {
                    experiment.FileChanged.Remove(experiment_FileChanged);
                } catch (Exception ex) {
                    if (!ExceptionManager.IsCommunicationException(ex)) {
                        throw;
                    }
                }
            }

            #endregion
        }
    }
}
