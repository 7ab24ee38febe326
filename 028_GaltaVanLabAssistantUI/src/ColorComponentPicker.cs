/*
 * A user control that pairs a numeric edit box with a track bar to choose one 0–255 color
 * component and passes it to a data set through a ControlSubscriber. The two child controls mirror
 * each other: moving the slider writes a scaled value into the edit box, and editing the text
 * moves the slider. A settingValue flag stops each update from bouncing back. setValue and
 * setUndefined load a value into the control, and TransferToDataSet sends it out, either on every
 * change or when focus leaves, as ValueTransfer decides. FlipRange mirrors values between the
 * shown component and the stored data.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI {
	public class ColorComponentPicker : System.Windows.Forms.UserControl, ISubscriberControl, IDisplayStateListener, IIntegerValueSettable, IPrimitiveValueSettable {
		/// <summary>
		/// Both child controls report focus loss to control_leave, so leaving either one can send
		/// the value when ValueTransfer is OnLeaveOrReturn.
		/// </summary>
		public ColorComponentPicker() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			subscriber = new ControlSubscriber(this);
			trackBar.LostFocus += new EventHandler(control_leave);
			componentEdit.LostFocus += new EventHandler(control_leave);
		}

		public int getEditWidth() {
			return componentEdit.Width;
		}

		/// <summary>
		/// Widening the edit box narrows the track bar by the same delta and shifts it right, so
		/// its right edge stays fixed; going from 30 to 40 pixels moves the bar's left from 32 to
		/// 42 and its width from 134 to 124.
		/// </summary>
		public void setEditWidth(int value) {
			int currentWidth = componentEdit.Width;
			int delta = value - currentWidth;

			trackBar.Width -= delta;
			trackBar.Left += delta;
			componentEdit.Width = value;
		}


		public bool FlipRange {
			get { return flipRange; }
			set { flipRange = value; }
		}

		/// <summary>
		/// Mirrors the 0–255 range when FlipRange is set, so a shown 55 is stored as 200; the
		/// mapping is its own inverse, which is why DataToComponent uses the same formula.
		/// </summary>
		private int ComponentToData(int componentValue) {
			if (flipRange) {
				return 255 - componentValue;
			}
			return componentValue;
		}

		private int DataToComponent(int data) {
			if (flipRange) {
				return 255 - data;
			}
			return data;
		}
		#region ISubscriberControl Members

		/// <summary>
		/// An undefined edit box is sent as a null integer; otherwise the typed value is clamped to
		/// 0–255 before flipping, so 300 is stored as 255, or as 0 with FlipRange.
		/// </summary>
		public void TransferToDataSet() {
			if (componentEdit.Undefined) {
				subscriber.transferToDataSet((CInteger)null);
			} else {
				int componentValue = (int)componentEdit.Value;
				componentValue = IntUtilities.clamp(componentValue, 0, 255);

				int dataValue = this.ComponentToData(componentValue);

				subscriber.transferToDataSet(new CInteger(dataValue));
			}
		}

		public void setValue(int value) {
			componentEdit.Value = this.DataToComponent(value);
			UpdateTrackBar();
		}

		/// <summary>
		/// Puts the slider at its left end whatever the edit box held.
		/// </summary>
		public void setUndefined(bool value) {
			componentEdit.Undefined = value;
			trackBar.Value = 0;
		}

		#endregion

		protected override void OnEnabledChanged(EventArgs e) {
			base.OnEnabledChanged (e);
			bool enabled = Enabled;
			componentEdit.Enabled = enabled;
			trackBar.Enabled = enabled;
		}


		/// <summary>
		/// The track bar runs from 0 to its Maximum (8 as designed), so each step is 256/Maximum =
		/// 32 units: position 3 gives 96, and position 8 gives 256, clamped to 255. settingValue
		/// keeps the edit box change from driving the slider again.
		/// </summary>
		private void trackBar_ValueChanged(object sender, System.EventArgs e) {
			if (settingValue) {
				return;
			}
			settingValue = true;
			int triValue = trackBar.Value;
			int componentValue = (int)Math.Round(triValue*256.0/trackBar.Maximum);
			componentValue = IntUtilities.clamp(componentValue, 0, 255);
			componentEdit.Value = componentValue;

			if (valueTransfer == ValueTransfer.OnChange) {
				TransferToDataSet();

			}
			settingValue = false;

		}

		/// <summary>
		/// Inverse scaling: 100 gives 100*8/256 = 3.125, rounded to position 3, and 255 gives 7.97,
		/// rounded to 8. settingValue makes the ValueChanged raised by setting the slider return at
		/// once instead of writing a rounded value back into the edit box.
		/// </summary>
		private void UpdateTrackBar() {
			settingValue = true;
			int componentValue = (int)Math.Round(componentEdit.Value);
			int triValue = (int)Math.Round(componentValue*(double)trackBar.Maximum/256.0);
			triValue = IntUtilities.clamp(triValue, 0, trackBar.Maximum);
			trackBar.Value = triValue;
			settingValue = false;
		}

		private void componentEdit_textChanged(object source, EventArgs e) {
			if (settingValue) {
				return;
			}
			UpdateTrackBar();

			if (valueTransfer == ValueTransfer.OnChange) {
				TransferToDataSet();
			}
		}

		private void control_leave(object source, EventArgs e) {
			if (valueTransfer == ValueTransfer.OnLeaveOrReturn) {
				TransferToDataSet();
			}
		}




		#region ISubscriberControl Members
		[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public IMultiValueProvider MultiValueProvider {
			get { return subscriber.MultiValueProvider; }
			set { subscriber.MultiValueProvider = value; }
		}

		public string DataSetKey {
			get { return subscriber.DataSetKey; }
			set { subscriber.DataSetKey = value; }
		}

		public void SetDataSetValue(Value value) {
			subscriber.SetDataSetValue(value);
		}

		public void SetDataSetValues(Value[] values) {
			subscriber.SetDataSetValues(values);
		}

		public Value GetDataSetValue(bool useKey) {
			return subscriber.GetDataSetValue(useKey);
		}

		public Value[] GetDataSetValues(bool useKey) {
			return subscriber.GetDataSetValues(useKey);
		}

		public bool Subscribe {
			get { return subscriber.Subscribe; }
			set { subscriber.Subscribe = value; }
		}

		public ValueTransfer ValueTransfer {
			get { return valueTransfer; }
			set { valueTransfer = value; }
		}

		public bool ReadOnlyDefault {
			get { return subscriber.ReadonlyDefault; }
			set { subscriber.ReadonlyDefault = value; }
		}

		public bool Readonly {
			set {}
		}

		#endregion
		public void SetCheckout(AcceptEventHandler checkoutHandler) {
			this.checkoutHandler = checkoutHandler;
		}

		public void FetchValues() {
			// Force the updating of the displayed values by fake hide/show
			if(this.subscriber.Active) {
				((IDisplayStateListener)this).OnHide();
				((IDisplayStateListener)this).OnShow();
			}
		}


		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow() {
			subscriber.Active = true;
		}

		void IDisplayStateListener.OnHide() {
			subscriber.Active = false;
		}

		#endregion

		#region Visual Designer InitializeComponent

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.componentEdit = new GaltaVan.UI.FormattedEdit();
			this.trackBar = new System.Windows.Forms.TrackBar();
			((System.ComponentModel.ISupportInitialize)(this.trackBar)).BeginInit();
			this.SuspendLayout();
			// 
			// componentEdit
			// 
			this.componentEdit.Format = "#";
			this.componentEdit.Location = new System.Drawing.Point(0, 6);
			this.componentEdit.Name = "componentEdit";
			this.componentEdit.ParsePrefix = false;
			this.componentEdit.Size = new System.Drawing.Size(30, 20);
			this.componentEdit.TabIndex = 0;
			this.componentEdit.Value = 0;
			this.componentEdit.TextChanged += new System.EventHandler(this.componentEdit_textChanged);
			// 
			// trackBar
			// 
			this.trackBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.trackBar.Location = new System.Drawing.Point(32, 0);
			this.trackBar.Maximum = 8;
			this.trackBar.Name = "trackBar";
			this.trackBar.Size = new System.Drawing.Size(134, 45);
			this.trackBar.TabIndex = 1;
			this.trackBar.ValueChanged += new System.EventHandler(this.trackBar_ValueChanged);
			// 
			// ColorComponentPicker
			// 
			this.Controls.Add(this.trackBar);
			this.Controls.Add(this.componentEdit);
			this.Name = "ColorComponentPicker";
			this.Size = new System.Drawing.Size(168, 30);
			((System.ComponentModel.ISupportInitialize)(this.trackBar)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private ControlSubscriber subscriber;

		private bool flipRange = false;
		private System.Windows.Forms.TrackBar trackBar;
		private GaltaVan.UI.FormattedEdit componentEdit;
		private bool settingValue = false;
		/// <summary>
		/// By default the value is sent only when focus leaves a child control.
		/// </summary>
		private ValueTransfer valueTransfer = ValueTransfer.OnLeaveOrReturn;
		private AcceptEventHandler checkoutHandler;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();
	}
}
