/*
 * Shows one labelled, read-only value box per signal in a grid, and colours each box by whether
 * its signal is stable. The designer-placed label and edit act only as a template: the constructor
 * records the cell size and their offsets, then disposes them. SetSignalData builds one label/edit
 * pair per signal, and OnLayout places the pairs into as many columns as fit the width. When
 * conditions settings are supplied, a TableHysteresisConditionsChecker is built over the signal
 * tables and started. A 1000 ms timer then calls UpdateSignalStability to recolour the boxes. The
 * checker and timer are stopped whenever data is replaced or the control is disposed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	public class CurrentSignalsControl : System.Windows.Forms.UserControl
	{
		private GaltaVan.LabAssistant.UI.SubscriberEdit signalEdit;
		private System.Windows.Forms.Label signalLabel;
		private System.ComponentModel.IContainer components;

		private static readonly Color DefaultSignalBackColor = SystemColors.Info;
		private static readonly Color DefaultSignalTextColor = SystemColors.InfoText;
		private static readonly Color StableSignalBackColor = Color.FromArgb(192, 255, 192);
		private static readonly Color StableSignalTextColor = Color.Black;
		private static readonly Color UnstableSignalBackColor = Color.FromArgb(255, 192, 192);
		private static readonly Color UnstableSignalTextColor = Color.Black;

		Size initialSize;
		Rectangle labelBounds;
		Rectangle editBounds;

		SignalConditionsSettings conditionsSettings;
		int nSignals = 0;
		
		System.Windows.Forms.Label[] signalLabels = null;
		GaltaVan.LabAssistant.UI.SubscriberEdit[] signalEdits = null;
		System.Windows.Forms.Timer stabilityTimer;

		TableHysteresisConditionsChecker conditionsChecker = null;

		public CurrentSignalsControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// One grid cell is the designed control size minus the scrollbar width; for example,
			// 148x22 with a 17-pixel scrollbar gives a 131x22 cell.
			initialSize = Size;
			initialSize.Width -= SystemInformation.VerticalScrollBarWidth;

			// These bounds are offsets inside a cell, reused for every signal pair; the template
			// controls are then disposed so they never appear themselves.
			labelBounds = signalLabel.Bounds;
			editBounds = signalEdit.Bounds;
			
			signalLabel.Dispose();
			signalEdit.Dispose();
		}

		protected override void OnCreateControl()
		{
			base.OnCreateControl ();

			// In the designer no data is ever supplied, so sample channels are created to preview
			// the layout.
			if (DesignMode) {
				InitDesignControls();
			}
		}

		private void InitDesignControls() {
			SuspendLayout();
			// Builds 20 sample channel pairs with randomly chosen colour schemes, in the same
			// shape SetSignalData produces.
			nSignals = 20;

			signalLabels = new System.Windows.Forms.Label[nSignals];
			signalEdits = new GaltaVan.LabAssistant.UI.SubscriberEdit[nSignals];
			Control[] controls = new Control[nSignals*2];

			// The fixed seed 0 gives the same colour pattern on every designer load.
			Random rnd = new Random(0);
			for (int i = 0; i < nSignals; i++) {
				// Label
				Label signalLabel = new Label();
				signalLabels[i] = signalLabel;
				signalLabel.Text = String.Format("Ch {0}:", i + 1);
				// Controls stay hidden until OnLayout gives them their bounds and shows them.
				signalLabel.Visible = false;
				
				controls[i * 2] = signalLabel;

				// Signal edit
				GaltaVan.LabAssistant.UI.SubscriberEdit signalEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
				signalEdits[i] = signalEdit;
				signalEdit.Format = "00000.";
				signalEdit.UsePrefix = true;
				signalEdit.ReadOnly = true;
				signalEdit.WantedUnit = "W";
				switch (rnd.Next(3)) {
					case 0:
						signalEdit.EditColor = DefaultSignalBackColor;
						signalEdit.ForeColor = DefaultSignalTextColor;
						break;
					case 1:
						signalEdit.EditColor = StableSignalBackColor;
						signalEdit.ForeColor = StableSignalTextColor;
						break;
					case 2:
						signalEdit.EditColor = UnstableSignalBackColor;
						signalEdit.ForeColor = UnstableSignalTextColor;
						break;
				}

				signalEdit.Visible = false;
				controls[i * 2 + 1] = signalEdit;
			}

			this.Controls.AddRange(controls);

			ResumeLayout(true);
		}
		
		/// <summary>
		/// Width of one cell, excluding the scrollbar.
		/// </summary>
		[Browsable(false)]
		public int ColumnWidth {
			get {
				return initialSize.Width;
			}
		}

		SignalConditionsSettings ConditionsSettings {
			get {
				return conditionsSettings;
			}
		}

		/// <summary>
		/// Applies one condition to every signal in the new checker. With all settings valid,
		/// MaxStdDeviation is passed for both deviation arguments, so the end and continuance tests
		/// match. Otherwise the condition gets a window length of 60.0 and -1 for the other four
		/// arguments.
		/// </summary>
		void CreateConditionsChecker(TableValue[] signalTables) {
			conditionsChecker = new TableHysteresisConditionsChecker(signalTables);
			HysteresisCondition c;

			if (conditionsSettings.FitWindowLength.Valid &&
				conditionsSettings.InitialMaxSlope.Valid && 
				conditionsSettings.MaxStdDeviation.Valid && 
				conditionsSettings.InitialMaxSlope.Valid &&
				conditionsSettings.MaxSlope.Valid ) {
				// No reason so have different end and continuance conditions for standard signal controls
				double windowLength = conditionsSettings.FitWindowLength.Value;
				double maxInitialSlope = conditionsSettings.InitialMaxSlope.Value;
				double maxStdDev =  conditionsSettings.MaxStdDeviation.Value;
				double maxSlope = conditionsSettings.MaxSlope.Value;

				c = new HysteresisCondition(windowLength, maxInitialSlope, maxStdDev, maxSlope, maxStdDev);
			} else {
				c = new HysteresisCondition(60.0, -1, -1, -1, -1);
			}

			conditionsChecker.SetAllSingleConditions(c);
		}

		/// <summary>
		/// Replaces only the stability settings, keeping the existing boxes. Null settings turn
		/// stability colouring off and return every box to the default colours. Non-null settings
		/// require tables.
		/// </summary>
		public void SetSignalConditionsData(GaltaVan.DataSets.TableValue[] signalTables, SignalConditionsSettings conditionsSettings) {
			if (conditionsSettings != null && signalTables == null)
				throw new ArgumentNullException("Cannot supply null argument for signalTables if conditionsSettings is non-null.");
			
			if (conditionsChecker != null) {
				// The timer is disabled before the checker stops, so no tick queries a stopped
				// checker.
				stabilityTimer.Enabled = false;
				conditionsChecker.Stop();
				conditionsChecker = null;
			}
			
			this.conditionsSettings = conditionsSettings;

			if (conditionsSettings != null) {
				CreateConditionsChecker(signalTables);
				conditionsChecker.Start();
				stabilityTimer.Enabled = true;
			}

			// Recolours immediately rather than waiting up to a second for the next tick.
			UpdateSignalStability();
		}
		
		/// <summary>
		/// Rebuilds every per-signal control. The name and value arrays must match in length, and
		/// so must the tables when given; tables may be null only when the settings are null.
		/// </summary>
		public void SetSignalData(string[] signalNames, FloatValue[] currentSignals, TableValue[] signalTables, 
			SignalConditionsSettings conditionsSettings) {
			if (signalNames == null || currentSignals == null)
				throw new ArgumentNullException("Cannot supply null arguments for signalNames or currentSignals to SetSignalData");

			if (conditionsSettings != null && signalTables == null)
				throw new ArgumentNullException("Cannot supply null argument for signalTables if conditionsSettings is non-null.");

			if (signalNames.Length != currentSignals.Length ||
				(signalTables != null && signalNames.Length != signalTables.Length)) {
				throw new ArgumentException("signalNames, signalTables and currentSignals must all have equal length");
			}

			this.conditionsSettings = conditionsSettings;

			SuspendLayout();

			if (signalLabels != null) {
				for (int i = 0; i < signalLabels.Length; i++) {
					// Disposing a control also removes it from this control's Controls collection,
					// so the old pairs vanish.
					signalLabels[i].Dispose();
					signalEdits[i].Dispose();
				}
			}
			if (conditionsChecker != null) {
				stabilityTimer.Enabled = false;
				conditionsChecker.Stop();
				conditionsChecker = null;
			}

			nSignals = signalNames.Length;

			signalLabels = new System.Windows.Forms.Label[nSignals];
			signalEdits = new GaltaVan.LabAssistant.UI.SubscriberEdit[nSignals];
			// Labels and edits are interleaved: the label for signal i goes at index 2i and its
			// edit at 2i+1.
			Control[] controls = new Control[nSignals*2];

			for (int i = 0; i < nSignals; i++) {
				// Label
				Label signalLabel = new Label();
				signalLabels[i] = signalLabel;
				signalLabel.Text = String.Format("{0}:", signalNames[i]);
				signalLabel.Visible = false;
				
				controls[i * 2] = signalLabel;

				// Signal edit
				GaltaVan.LabAssistant.UI.SubscriberEdit signalEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
				signalEdits[i] = signalEdit;
				signalEdit.Format = "00000.";
				signalEdit.UsePrefix = true;
				signalEdit.ReadOnly = true;
				signalEdit.EditColor = DefaultSignalBackColor;
				signalEdit.ForeColor = DefaultSignalTextColor;
				signalEdit.SetDataSetValue(currentSignals[i]);
				// Each edit is bound to its FloatValue and subscribed, so it shows the live
				// current value.
				signalEdit.Subscribe = true;

				signalEdit.Visible = false;
				controls[i * 2 + 1] = signalEdit;				
			}

			if (conditionsSettings != null) {
				// The checker is created only after signalEdits is filled, because
				// UpdateSignalStability indexes that array by signal.
				CreateConditionsChecker(signalTables);
				conditionsChecker.Start();
				stabilityTimer.Enabled = true;
			}

			
			Controls.AddRange(controls);

			UpdateSignalStability();
			
			// ResumeLayout(true) runs OnLayout, which positions the new pairs and makes them
			// visible.
			ResumeLayout(true);
		}

		private void UpdateSignalStability() {
			if (conditionsChecker != null) {
				for (int i = 0; i < nSignals; i++) {
					// A signal keeps the default colours until the checker's window for it is
					// saturated. After that it is green when the conditions hold and red when they
					// do not.
					if (conditionsChecker.GetIsWindowSaturated(i)) {
						bool stable = conditionsChecker.GetAreConditionsSatisfied(i);
						if (stable) {
							signalEdits[i].EditColor = StableSignalBackColor;
							signalEdits[i].ForeColor = StableSignalTextColor;
						} else {
							signalEdits[i].EditColor = UnstableSignalBackColor;
							signalEdits[i].ForeColor = UnstableSignalTextColor;
						}
					} else {
						signalEdits[i].EditColor = DefaultSignalBackColor;
						signalEdits[i].ForeColor = DefaultSignalTextColor;
					}
				}
			} else {
				for (int i = 0; i < nSignals; i++) {
					signalEdits[i].EditColor = DefaultSignalBackColor;
					signalEdits[i].ForeColor = DefaultSignalTextColor;
				}
			}
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			// nRows holds the number of cells per row, at least 1, and Width is snapped to a whole
			// number of cells. For example, width 410, scrollbar 17 and cell 131 give 393 / 131 =
			// 3 cells per row and a width of 3*131+17 = 410.
			int nRows = Math.Max(1, (Width - SystemInformation.VerticalScrollBarWidth) / initialSize.Width);
			Width = nRows * initialSize.Width + SystemInformation.VerticalScrollBarWidth;

			int pos = 0;
			int row = 0;
			// Cells fill row by row: signal i goes to position i mod nRows in row i / nRows. With
			// 3 per row, signal 4 lands at position 1 of row 1.
			for (int i = 0; i < nSignals; i++) {
				Point p = new System.Drawing.Point(pos * initialSize.Width,
					row * initialSize.Height);

				Label l = signalLabels[i];
				l.Bounds = new Rectangle(new Point(p.X + labelBounds.X,
					p.Y + labelBounds.Y), labelBounds.Size);
				l.Visible = true;

				GaltaVan.LabAssistant.UI.SubscriberEdit e2 = signalEdits[i];
				e2.Bounds = new Rectangle(new Point(p.X + editBounds.X,
					p.Y + editBounds.Y), editBounds.Size);
				e2.Visible = true;

				pos++;
				if (pos >= nRows) {
					pos = 0;
					row++;
				}
			}

			base.OnLayout (e);
		}


		protected override void Dispose( bool disposing )
		{
			if( disposing )	{
				// The checker is stopped and the timer disabled before components, which own the
				// timer, are disposed.
				if (conditionsChecker != null) {
					stabilityTimer.Enabled = false;
					conditionsChecker.Stop();
					conditionsChecker = null;
				}
				if (components != null)	{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.signalLabel = new System.Windows.Forms.Label();
			this.signalEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.stabilityTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// signalLabel
			// 
			this.signalLabel.Location = new System.Drawing.Point(0, 4);
			this.signalLabel.Name = "signalLabel";
			this.signalLabel.Size = new System.Drawing.Size(46, 14);
			this.signalLabel.TabIndex = 27;
			this.signalLabel.Text = "Ch 1:";
			// 
			// signalEdit
			// 
			this.signalEdit.AllowFocus = false;
			this.signalEdit.DataSetKey = null;
			this.signalEdit.Format = "00000.";
			this.signalEdit.Location = new System.Drawing.Point(52, 0);
			this.signalEdit.MaxPrecision = 8;
			this.signalEdit.Name = "signalEdit";
			this.signalEdit.Size = new System.Drawing.Size(68, 20);
			this.signalEdit.TabIndex = 29;
			this.signalEdit.TabStop = false;
			this.signalEdit.UsePrefix = true;
			// 
			// stabilityTimer
			// 
			this.stabilityTimer.Interval = 1000;
			this.stabilityTimer.Tick += new System.EventHandler(this.stabilityTimer_Tick);
			// 
			// CurrentSignalsControl
			// 
			this.AutoScroll = true;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.signalEdit,
																		  this.signalLabel});
			this.Name = "CurrentSignalsControl";
			this.Size = new System.Drawing.Size(148, 22);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Periodic recolouring; it does nothing visible unless a checker exists.
		/// </summary>
		private void stabilityTimer_Tick(object sender, System.EventArgs e)
		{
			UpdateSignalStability();
		}
	}
}
