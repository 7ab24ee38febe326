using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Specialized;
using GaltaVan.Events;
using GaltaVan.Collections;
using GaltaVan.IO;
using GaltaVan.Util;

using GaltaVan.UI;
using GaltaVan.UI.PlotControl;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	/// <summary>
	/// A general control for choosing if a baseline should be used instead of an ordinary delay. <seealso cref="GaltaVan.LabAssistant.Experiments.BaselineStartSettings"/>
	/// </summary>
	public class BaselineSelectControl : UserControl, IDisplayStateListener {
		private DataSet baselineData;
		private String baselineDataKey;

		private System.Windows.Forms.Label label25;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox wantBaselineCheckbox;
        private System.ComponentModel.Container components;

		private ISubscriberControl[] editCtrls;
		private String[] subKeys;
		private SignalStabilityControl signalStabilityControl;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox useBaselineAsAverageCheckbox;
		private GaltaVan.LabAssistant.UI.SubscriberEdit baselineDurationEdit;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox collectWithSampleCheckbox;
		private GaltaVan.UI.RichTextLabel collectWithSampleInfoLabel;
		private System.Windows.Forms.GroupBox groupBox;
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox autoStartCheckbox;
		private bool showCollectWithSample = false;
		private bool showUseAverageAsOffset = true;
        private bool showAutoStart = true;
		private int bottomMargin;
		private int minCollectWithSampleHeight;
		private bool autoResize;
		private int orgTop;
		private int spaceAfterCollectCB;
		private int spaceAfterCollectLabel;
		private int spaceAfterAutoStart;
		private int spaceAfterSSC;
		private int initialWantBlWidth;

		#region ClassPublics
		/// <summary>
		/// Construct a new settings control.
		/// </summary>
		public BaselineSelectControl() {
			InitializeComponent();
			// Parallel to subKeys: the control at index i loads the value stored under subKeys[i],
			// so both arrays must keep the same length and order. useBaselineAsAverageCheckbox and
			// signalStabilityControl are left out and loaded separately.
			editCtrls = new ISubscriberControl[] { wantBaselineCheckbox, baselineDurationEdit, collectWithSampleCheckbox, autoStartCheckbox };
			subKeys = new String[] { "wantBaseline", "baselineDuration", "collectWithSample", "autoStartUsingConditions" };
			// The gaps are read from the designer layout before UpdateControls moves anything, so
			// every relayout keeps the designed spacing. With the designer values: 76-74=2,
			// 94-89=5, 122-118=4, 270-262=8, and a bottom margin of 306-293=13.
			orgTop = collectWithSampleCheckbox.Top;
			spaceAfterCollectCB = collectWithSampleInfoLabel.Top-collectWithSampleCheckbox.Bottom;
			spaceAfterCollectLabel = autoStartCheckbox.Top-collectWithSampleInfoLabel.Bottom;
			spaceAfterAutoStart = signalStabilityControl.Top - autoStartCheckbox.Bottom;
			spaceAfterSSC = useBaselineAsAverageCheckbox.Top - signalStabilityControl.Bottom;
			bottomMargin = (this.Height-useBaselineAsAverageCheckbox.Bottom);
			initialWantBlWidth = wantBaselineCheckbox.Width;
		}

		/// <summary>
		/// Finds the nearest base dataset of the given control.
		/// </summary>
		/// <param name="ctrl">Control.</param>
		/// <returns>The base dataset if it exists, otherwise null.</returns>
		private static DataSet GetBaseDataSet(Control ctrl) {
			// Starts at the parent, so the control itself is never taken as the provider. On each
			// level, controls tracked as sources of that level are checked before the level
			// itself. The first provider found wins, even if it yields null.
			Control c = ctrl.Parent;
			while (c != null) {
				Control[] sources = ExtractedControlsTracker.getControlSources(c);
				if (sources != null)
					for (int i = 0; i < sources.Length; i++) {
						if (sources[i] is IMultiDataSetProvider) { // take the first one
							DataSet[] datasets = ((IMultiDataSetProvider)sources[i]).GetDataSets();
							// A multi-dataset provider may give none or one dataset. More than one
							// is an error rather than silently taking the first.
							if (datasets != null && datasets.Length > 1) throw new InvalidOperationException("Cannot have more than a single base dataset for SignalStabilityControl");
							return (datasets == null || datasets.Length == 0) ? null : datasets[0];
						}
						else if (sources[i] is IDataSetProvider) return ((IDataSetProvider)sources[i]).getDataSet();
					}
				if (c is IMultiDataSetProvider) { // take the first one
					DataSet[] datasets = ((IMultiDataSetProvider)c).GetDataSets();
					if (datasets != null && datasets.Length > 1) throw new InvalidOperationException("Cannot have more than a single base dataset for SignalStabilityControl");
					return (datasets == null || datasets.Length == 0) ? null : datasets[0];
				} else if (c is IDataSetProvider)
					return ((IDataSetProvider)c).getDataSet();

				c = c.Parent;
			}

			return null;
		}

		/// <summary>
		/// Returns the dataset belonging to this control or its parents.
		/// </summary>
		/// <returns>The dataset or null. </returns>
		private DataSet GetBaselineData() {
			// A dataset set through BaselineData takes precedence. The key is resolved against the
			// nearest base dataset only when no dataset was set directly and the key is not empty.
			DataSet baselineData = this.baselineData;

			if (baselineData == null && baselineDataKey != null && baselineDataKey.Length > 0) {
				DataSet parent = GetBaseDataSet(this);
				if (parent != null)
					try {
						baselineData = parent.getDataSet(baselineDataKey);
					} catch (DataSetException x) {
						Unexpected.exception(x);
					} 
			}

			return baselineData;
		}


		/// <summary>
		/// Assigns child values based on the current dataset or dataset key.
		/// </summary>
		private void AssignChildValues() {
			// In the designer there is no dataset tree to search, so the children keep their
			// designer values.
			if (DesignMode) return;
			DataSet baselineData = GetBaselineData();

			for (int i = 0; i < editCtrls.Length; i++) {
				if (baselineData != null) {
					Value val = baselineData.getValue(subKeys[i]);
					editCtrls[i].SetDataSetValues(new Value[] { val });
				} else
					editCtrls[i].SetDataSetValues(null);
			}
            signalStabilityControl.StabilityData = (baselineData != null) ? baselineData.getValue("signalConditions") : null;
		}

		/// <summary>
		/// Transfers this controls values to its dataset.
		/// </summary>
		public void TransferToDataSet() {
			for (int i = 0; i < editCtrls.Length; i++)
				editCtrls[i].TransferToDataSet();
			useBaselineAsAverageCheckbox.TransferToDataSet();
			signalStabilityControl.TransferToDataSet();
		}
		#endregion

		#region DefaultsPublics
		/// <summary>
		/// Gets or sets the dataset key for this control.
		/// </summary>
		public String DataSetKey {
			get {
				// An unset key reads as an empty string, never null.
				return (baselineDataKey == null) ? "" : baselineDataKey;
			}
			set {
				baselineDataKey = value;
				AssignChildValues();
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		/// <summary>
		/// Gets or sets a manual dataset value on this control. If the dataset key depends on another dataset then setting the dataset
		/// will clear the key.
		/// </summary>
		public Value BaselineData { 
			get {
				return baselineData;
			}
			set {
				// Setting a dataset directly discards the key, so the two sources never compete. A
				// value that is not a DataSet makes the cast throw. Null clears both the dataset
				// and the key, which leaves the children empty.
				baselineDataKey = null;
				baselineData = (DataSet)value;
				
				AssignChildValues();
			}
		}

		[DefaultValue("")]
		/// <summary>
		/// Gets or sets the unit that the baseline slope will be shown in.
		/// </summary>
		public string WantedSlopeUnit {
			get {
				return signalStabilityControl.WantedSlopeUnit;
			}
			set {
				signalStabilityControl.WantedSlopeUnit = value;
			}
		}

		[DefaultValue("")]
		/// <summary>
		/// Gets or sets the unit that the baseline std. deviation will be shown in.
		/// </summary>
		public string WantedStdDevUnit {
			get {
				return signalStabilityControl.WantedStdDevUnit;
			}
			set {
				signalStabilityControl.WantedStdDevUnit = value;
			}
		}

		[DefaultValue("")]
		/// <summary>
		/// Gets or sets the prefix that the baseline slope will be shown in. 
		/// </summary>
		/// <remarks>
		/// If no prefix is supplied a default one is derived from <see cref="WantedSlopeUnit"/>.
		/// </remarks>
		public string DefaultSlopePrefix {
			get {
				return signalStabilityControl.DefaultSlopePrefix;
			}
			set {
				signalStabilityControl.DefaultSlopePrefix = value;
			}
		}

		[DefaultValue("")]
		/// <summary>
		/// Gets or sets the standard deviation prefix that the baseline slope will be shown in. 
		/// </summary>
		/// <remarks>
		/// If no prefix is supplied a default one is derived from <see cref="WantedStdDevUnit"/>.
		/// </remarks>
		public string DefaultStdDevPrefix {
			get {
				return signalStabilityControl.DefaultStdDevPrefix;
			}
			set {
				signalStabilityControl.DefaultStdDevPrefix = value;
			}
		}
		#endregion

		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow() {
			// Values are reloaded each time the panel is shown, so changes made to the dataset
			// elsewhere while it was hidden appear here.
			AssignChildValues();
		}

		void IDisplayStateListener.OnHide() {
		}

		#endregion

		/// <summary>
		/// Toggling this checkbox enables or disables the whole group of options.
		/// </summary>
		private void wantBaselineCheckbox_CheckedChanged(object sender, System.EventArgs e) {
			UpdateControls();		
		}

		/// <summary>
		/// Stacks the visible options from orgTop downward, each placed below the previous one plus
		/// its designed gap, so hidden options leave no hole. This must run after any change to
		/// visibility, label text, minimum height or the stability control's size.
		/// </summary>
		private void UpdateControls() {
			int nextPosY = orgTop;
			if (showCollectWithSample) {
				collectWithSampleCheckbox.Top = nextPosY;
				collectWithSampleCheckbox.Visible = true;
				nextPosY = collectWithSampleCheckbox.Bottom+spaceAfterCollectCB;
				// An empty or null label text hides the label and closes its gap, so the
				// auto-start checkbox moves up directly under the collect checkbox.
				if (collectWithSampleInfoLabel.RTF!=null && collectWithSampleInfoLabel.RTF.Length>0) {
					collectWithSampleInfoLabel.Trim(TrimDirection.Vertical);
					// Trimming shrinks the label to fit its text. The minimum height then keeps a
					// short text from collapsing the label below MinCollectWithSampleHeight.
					if (collectWithSampleInfoLabel.Height<minCollectWithSampleHeight) 
						collectWithSampleInfoLabel.Height=minCollectWithSampleHeight;
					collectWithSampleInfoLabel.Top = nextPosY;
					collectWithSampleInfoLabel.Visible = true;
					nextPosY = collectWithSampleInfoLabel.Bottom+spaceAfterCollectLabel;
				}
				else
					collectWithSampleInfoLabel.Visible = false;
			}
			else {
				collectWithSampleCheckbox.Visible = false;
				collectWithSampleInfoLabel.Visible = false;
			}

            if (showAutoStart) {
                autoStartCheckbox.Top = nextPosY;
                nextPosY = autoStartCheckbox.Bottom + spaceAfterAutoStart;

                signalStabilityControl.Top = nextPosY;
                nextPosY = signalStabilityControl.Bottom + spaceAfterSSC;
                autoStartCheckbox.Visible = true;
                signalStabilityControl.Visible = true;
            } else {
                autoStartCheckbox.Visible = false;
                signalStabilityControl.Visible = false;
            }

			if (showUseAverageAsOffset) {
				useBaselineAsAverageCheckbox.Top = nextPosY;
				useBaselineAsAverageCheckbox.Visible = true;
			}
			else
				useBaselineAsAverageCheckbox.Visible = false;

			int bottom = showUseAverageAsOffset ? useBaselineAsAverageCheckbox.Bottom : signalStabilityControl.Bottom;

            // The control's height is changed only when AutoResize is set. Otherwise the control
            // keeps its designed height and a hidden option leaves empty space at the bottom.
            if (autoResize) this.Height = bottom + bottomMargin;

            // Order matters: the group is enabled or disabled as a whole first, and the stability
            // control is then disabled again when auto-start is off. Swapping these steps would
            // re-enable the stability control whenever the baseline is wanted.
            UIUtil.setEnabledRecursive(groupBox, wantBaselineCheckbox.Checked);
            
            if (wantBaselineCheckbox.Checked)
                UIUtil.setEnabledRecursive(signalStabilityControl, autoStartCheckbox.Checked);
		}

		/// <summary>
		/// Gets or sets the text of the 'wantBaseline'-checkbox in the upper left corner.
		/// </summary>
		public string BaselineCheckboxText {
			get {
				return wantBaselineCheckbox.Text;
			}
			set {
				// The designed width covers only the check box itself. The measured text width is
				// added so that the whole caption fits. The measurement uses a screen graphics
				// context because the control may not have a handle yet.
				using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
					int textWidth = (int)g.MeasureString(value, wantBaselineCheckbox.Font).Width;
					wantBaselineCheckbox.Width = initialWantBlWidth + textWidth;
				}
				wantBaselineCheckbox.Text = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not the collect with sample checkbox should be shown.
		/// </summary>
		[DefaultValue(false)]
		public bool ShowCollectWithSample {
			get {
				return showCollectWithSample;
			}
			set {
				showCollectWithSample = value;
				UpdateControls();
			}
		}

		/// <summary>
		/// Gets or sets the text of the collect with sample information label.
		/// </summary>
		[DefaultValue("")]
		public string CollectWithSampleText {
			get {
				return collectWithSampleInfoLabel.Text;
			}
			set {
				collectWithSampleInfoLabel.Text = value;
				UpdateControls();
			}
		}

		/// <summary>
		/// Gets or sets the minimum height of the collect with sample text.
		/// </summary>
        [DefaultValue(0)]
        [Description("Indicates the minimum height of the info text for collect with sample inserted option.")]
		public int MinCollectWithSampleHeight {
			get {
				return minCollectWithSampleHeight;
			}
			set {
				minCollectWithSampleHeight = value;
				UpdateControls();
			}
		}

		/// <summary>
		/// Gets or sets whether or not the 'Use average baseline as offset'-checkbox is visible.
		/// </summary>
		[DefaultValue(true)]
		public bool ShowUseAverageAsOffset {
			get {
				return showUseAverageAsOffset;
			}
			set {
				showUseAverageAsOffset = value;
				UpdateControls();
			}
		}

        /// <summary>
        /// Gets or sets whether or not the 'Automatically start baseline based on signal stability conditions'-checkbox is visible.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowAutoStart {
            get {
                return showAutoStart;
            }
            set {
                showAutoStart = value;
                UpdateControls();
            }
        }

		/// <summary>
		/// Gets or sets whether or not this control should resize itself based on its child's visibility status.
		/// </summary>
		[DefaultValue(false)]
		public bool AutoResize {
			get {
				return autoResize;
			}
			set {
				autoResize = value;
				UpdateControls();
			}
		}

		/// <summary>
		/// Gets or sets the SignalConditionsProvider used by the embedded SignalStabilityControl.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ISignalConditionsProvider SignalConditionsProvider {
			get {
				return signalStabilityControl.SignalConditionsProvider;
			}
			set {
				signalStabilityControl.SignalConditionsProvider = value;
			}
		}

		/// <summary>
		/// Overrides <see cref="Control.OnHandleCreated"/>.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e) {
			// The first layout happens once the handle exists, applying the Show* and AutoResize
			// values set before then.
			base.OnHandleCreated(e);
			UpdateControls();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing )
				if (components != null) components.Dispose();
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent() {
            this.wantBaselineCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.groupBox = new System.Windows.Forms.GroupBox();
            this.autoStartCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.collectWithSampleInfoLabel = new GaltaVan.UI.RichTextLabel();
            this.signalStabilityControl = new GaltaVan.LabAssistant.Experiments.Controllers.SignalStabilityControl();
            this.useBaselineAsAverageCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.collectWithSampleCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.baselineDurationEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label25 = new System.Windows.Forms.Label();
            this.groupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // wantBaselineCheckbox
            // 
            this.wantBaselineCheckbox.DataSetKey = null;
            this.wantBaselineCheckbox.Location = new System.Drawing.Point(10, 0);
            this.wantBaselineCheckbox.Name = "wantBaselineCheckbox";
            this.wantBaselineCheckbox.Size = new System.Drawing.Size(24, 24);
            this.wantBaselineCheckbox.Subscribe = true;
            this.wantBaselineCheckbox.TabIndex = 11;
            this.wantBaselineCheckbox.ThreeState = true;
            this.wantBaselineCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Automatic;
            this.wantBaselineCheckbox.CheckedChanged += new System.EventHandler(this.wantBaselineCheckbox_CheckedChanged);
            // 
            // groupBox
            // 
            this.groupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.autoStartCheckbox,
            this.collectWithSampleInfoLabel,
            this.signalStabilityControl,
            this.useBaselineAsAverageCheckbox,
            this.collectWithSampleCheckbox,
            this.baselineDurationEdit,
            this.label25});
            this.groupBox.Location = new System.Drawing.Point(0, 4);
            this.groupBox.Name = "groupBox";
            this.groupBox.Size = new System.Drawing.Size(354, 302);
            this.groupBox.TabIndex = 10;
            this.groupBox.TabStop = false;
            // 
            // autoStartCheckbox
            // 
            this.autoStartCheckbox.DataSetKey = null;
            this.autoStartCheckbox.Enabled = false;
            this.autoStartCheckbox.Location = new System.Drawing.Point(12, 94);
            this.autoStartCheckbox.Name = "autoStartCheckbox";
            this.autoStartCheckbox.Size = new System.Drawing.Size(338, 24);
            this.autoStartCheckbox.Subscribe = true;
            this.autoStartCheckbox.TabIndex = 17;
            this.autoStartCheckbox.Text = "Automatically start baseline based on signal stability conditions";
            this.autoStartCheckbox.ThreeState = true;
            this.autoStartCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Automatic;
            this.autoStartCheckbox.CheckedChanged += new System.EventHandler(this.autoStartCheckbox_CheckedChanged);
            // 
            // collectWithSampleInfoLabel
            // 
            this.collectWithSampleInfoLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
            this.collectWithSampleInfoLabel.Location = new System.Drawing.Point(30, 76);
            this.collectWithSampleInfoLabel.Name = "collectWithSampleInfoLabel";
            this.collectWithSampleInfoLabel.Size = new System.Drawing.Size(278, 13);
            this.collectWithSampleInfoLabel.TabIndex = 15;
            this.collectWithSampleInfoLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
            this.collectWithSampleInfoLabel.WordWrap = true;
            // 
            // signalStabilityControl
            // 
            this.signalStabilityControl.DataSetKey = "";
            this.signalStabilityControl.Location = new System.Drawing.Point(10, 122);
            this.signalStabilityControl.Name = "signalStabilityControl";
            this.signalStabilityControl.Size = new System.Drawing.Size(334, 140);
            this.signalStabilityControl.TabIndex = 14;
            this.signalStabilityControl.Title = "Signal stability conditions:";
            this.signalStabilityControl.Resize += new System.EventHandler(this.signalStabilityControl_Resize);
            // 
            // useBaselineAsAverageCheckbox
            // 
            this.useBaselineAsAverageCheckbox.DataSetKey = "wizSettings.useBlAverageAsOffset";
            this.useBaselineAsAverageCheckbox.Location = new System.Drawing.Point(12, 270);
            this.useBaselineAsAverageCheckbox.Name = "useBaselineAsAverageCheckbox";
            this.useBaselineAsAverageCheckbox.Size = new System.Drawing.Size(260, 23);
            this.useBaselineAsAverageCheckbox.Subscribe = true;
            this.useBaselineAsAverageCheckbox.TabIndex = 0;
            this.useBaselineAsAverageCheckbox.Text = "Use baseline average as signal offset";
            this.useBaselineAsAverageCheckbox.ThreeState = true;
            this.useBaselineAsAverageCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Automatic;
            // 
            // collectWithSampleCheckbox
            // 
            this.collectWithSampleCheckbox.DataSetKey = null;
            this.collectWithSampleCheckbox.Enabled = false;
            this.collectWithSampleCheckbox.Location = new System.Drawing.Point(12, 50);
            this.collectWithSampleCheckbox.Name = "collectWithSampleCheckbox";
            this.collectWithSampleCheckbox.Size = new System.Drawing.Size(338, 24);
            this.collectWithSampleCheckbox.Subscribe = true;
            this.collectWithSampleCheckbox.TabIndex = 10;
            this.collectWithSampleCheckbox.Text = "Collect baseline with sample(s) inserted";
            this.collectWithSampleCheckbox.ThreeState = true;
            this.collectWithSampleCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Automatic;
            // 
            // baselineDurationEdit
            // 
            this.baselineDurationEdit.AllowFocus = false;
            this.baselineDurationEdit.DataSetKey = "wizSettings.initialBaselineSettings.baselineDuration";
            this.baselineDurationEdit.Format = "# m # s";
            this.baselineDurationEdit.Location = new System.Drawing.Point(118, 24);
            this.baselineDurationEdit.Name = "baselineDurationEdit";
            this.baselineDurationEdit.ParsePrefix = false;
            this.baselineDurationEdit.ParseRelativeTime = true;
            this.baselineDurationEdit.Size = new System.Drawing.Size(78, 20);
            this.baselineDurationEdit.Subscribe = true;
            this.baselineDurationEdit.TabIndex = 9;
            this.baselineDurationEdit.TabStop = false;
            this.baselineDurationEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.DataSetToControl;
            this.baselineDurationEdit.WantReturn = true;
            // 
            // label25
            // 
            this.label25.Location = new System.Drawing.Point(12, 26);
            this.label25.Name = "label25";
            this.label25.TabIndex = 0;
            this.label25.Text = "Baseline duration:";
            // 
            // BaselineSelectControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.wantBaselineCheckbox,
            this.groupBox});
            this.Name = "BaselineSelectControl";
            this.Size = new System.Drawing.Size(358, 306);
            this.groupBox.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The stability control can change its own height, so everything below it must be placed
		/// again.
		/// </summary>
		private void signalStabilityControl_Resize(object sender, EventArgs e) {
			UpdateControls();
		}

        /// <summary>
        /// Toggling auto-start changes whether the stability conditions are enabled.
        /// </summary>
        private void autoStartCheckbox_CheckedChanged(object sender, EventArgs e) {
            UpdateControls();
        }
	}
}
