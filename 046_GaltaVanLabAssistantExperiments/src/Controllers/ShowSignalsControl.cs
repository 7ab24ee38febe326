/*
 * Plots a chosen subset of signal tables and lets the user pick the subset from a multi-select
 * drop-down list. An optional RTF message can be shown above the plot. Init builds a TablePlotter
 * from a ShowSignalsState, and UpdateSelectedSignals mirrors the provider's selection into the
 * list and rebuilds the plot entries. OnShow and OnHide start and stop the plotter and attach or
 * detach the provider's change event. After each plot update the control finds the time axis and
 * hooks its range changes, which write a start time or range length back into the shared
 * ShowSignalsState. UpdateTimeAxis applies those values to the axis again when a new axis appears.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public class ShowSignalsControl : UserControl, IDisplayStateListener
	{
		private Label signalsLabel;
		private Panel signalsPanel;
		private DropDownMultiSelectListBox signalsList;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// An empty RTF string, so the message panel starts hidden.
		/// </summary>
		private RichTextString messageText = RichTextString.FromRtf("");

		private PlotControl plotControl;
		private ScalarAxis currTimeAxis;
		private IShowSignalsProvider showSignalsProvider;
		private ShowSignalsState showSignalsState;
		private bool shown;
		/// <summary>
		/// True while code is setting the list selection, so signalsList_SelectedIndexChanged does
		/// not send that selection back to the provider.
		/// </summary>
		private bool settingSignals = false;
		TablePlotter plotter;
		bool isToolBarInited = false;
		private Panel messagePanel;
		private RichTextLabel messageLabel;
		int messagePanelExtraHeight;
		public event EventHandler PlotUpdated;
		/// <summary>
		/// When true, the message is shown only while the provider has more than one signal table.
		/// </summary>
		private bool multiSignalMessageOnly = true;
		/// <summary>
		/// messageVisible and signalsVisible track the panels' visibility, so Visible is only set
		/// when it actually changes. Both start true, matching the designer.
		/// </summary>
		private bool messageVisible = true;
		private bool signalsVisible = true;
		/// <summary>
		/// Extra plot entries that are added again after the signal entries each time the plotter
		/// is rebuilt.
		/// </summary>
		ArrayList additionalEntries = new ArrayList();

		public ShowSignalsControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Records the fixed padding between the message panel and its label; with the designer
			// sizes this is 38 − 28 = 10. UpdateMessageLabel adds it back when it resizes the
			// panel.
			messagePanelExtraHeight = messagePanel.Height - messageLabel.Height;
			UpdateMessageLabel();
		}

		public ShowSignalsControl(IShowSignalsProvider showSignalsProvider,
			bool includeExperimentStart, bool scaleRight)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			Init(showSignalsProvider, includeExperimentStart, scaleRight);
		}

		public ShowSignalsControl(IShowSignalsProvider showSignalsProvider,
			bool includeExperimentStart, PlotterOptions options, PlotterState initialState)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			Init(showSignalsProvider, includeExperimentStart, options, initialState);
		}

		public ShowSignalsControl(IShowSignalsProvider showSignalsProvider, ShowSignalsState showSignalsState)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			Init(showSignalsProvider, showSignalsState);
		}

		/// <summary>
		/// Replaces the plotter with one built from the given state. The previous plotter is
		/// stopped and emptied first. The toolbar is only built for the first plotter, through the
		/// !isToolBarInited argument.
		/// </summary>
		public void Init(IShowSignalsProvider showSignalsProvider, ShowSignalsState showSignalsState)
		{
			if (plotter != null)
			{
				plotter.Stop();
				plotter.removeAllEntries();
			}
			plotter = new TablePlotter(plotControl, this, !isToolBarInited, null, showSignalsState.Options, showSignalsState.State);
			isToolBarInited = true;

			//otherwise things go wrong when plotter_PlotUpdated gets called with no axes
			plotter.getPlotControl().getPlot();

			// A valid default range length takes precedence; a default start time is used only
			// when no range length is set.
			if (showSignalsState.DefaultRangeLength.Valid)
			{
				plotter.DefaultTimeAxisRangeLength = showSignalsState.DefaultRangeLength;
			}
			else if (showSignalsState.DefaultStartTime.Valid)
			{
				plotter.DefaultTimeAxisRangeStart = showSignalsState.DefaultStartTime;
			} 
			plotter.PlotUpdated += new EventHandler(plotter_PlotUpdated);
			plotter.ShowSectionsChanged += new EventHandler(plotter_ShowSectionsChanged);

			// If the control is already visible, the event handlers move from the old provider and
			// state to the new ones, and the plotter starts. Otherwise OnShow subscribes to the
			// provider later. The old objects are read from the fields before those fields are
			// overwritten below.
			if (shown)
			{
				if (this.showSignalsProvider != null)
				{
					this.showSignalsProvider.ShowSignalsChanged -= new EventHandler(showSignalsProvider_ShowSignalsChanged);
				}

				if (this.showSignalsState != null)
				{
                    this.showSignalsState.StateChanged -= new EventHandler(showSignalsState_StateChanged);
				}

				showSignalsProvider.ShowSignalsChanged += new EventHandler(showSignalsProvider_ShowSignalsChanged);
                showSignalsState.StateChanged += new EventHandler(showSignalsState_StateChanged);
				plotter.Start();
			}
			
			this.showSignalsProvider = showSignalsProvider;
			this.showSignalsState = showSignalsState;

			// The list, the message and the selection are refreshed only after the fields hold the
			// new provider, because these methods read it.
			UpdateSignalsList();
			UpdateMessageLabel();
			UpdateSelectedSignals();
		}

		public void Init(IShowSignalsProvider showSignalsProvider,
			bool includeExperimentStart, PlotterOptions options, PlotterState initialState)
		{
			Init(showSignalsProvider, new ShowSignalsState(includeExperimentStart, options, initialState));
		}

		/// <summary>
		/// Builds the default options: scale on the left and all axes automatic, plus a right-hand
		/// scale when scaleRight is set. The initial state is TablePlotter.ExperimentState.
		/// </summary>
		public void Init(IShowSignalsProvider showSignalsProvider,
			bool includeExperimentStart, bool scaleRight)
		{
			PlotterOptions options = PlotterOptions.isScaleLeft | PlotterOptions.allAuto;
			PlotterState initialState = TablePlotter.ExperimentState;

			if (scaleRight)
			{
				options = options | PlotterOptions.isScaleRight;
			}

			Init(showSignalsProvider, includeExperimentStart, options, initialState);
		}


		/// <summary>
		/// Applies the saved view to the current time axis. A valid StartTime pins the lower bound
		/// and wins. Otherwise a valid RangeLength keeps the upper bound and sets From = To −
		/// length; for example, To = 100 with a length of 30 gives From = 70.
		/// </summary>
		private void UpdateTimeAxis()
		{
			if (this.currTimeAxis != null)
			{
				Range r;
				AbsTime startTime = showSignalsState.StartTime;
				if (startTime.Valid)
				{
					r=currTimeAxis.AxisRange;
					r.From = showSignalsState.StartTime.ToDouble();
					currTimeAxis.setRange(r);
					return;
				}
 
				DoubleEx rangeLength = showSignalsState.RangeLength;
				if (rangeLength.Valid)
				{
					r=currTimeAxis.AxisRange;
					r.From = r.To - showSignalsState.RangeLength.Value;
					currTimeAxis.setRange(r);
				}
			}
		}

		/// <summary>
		/// Rebuilds the plot at once through UpdateSelectedSignals, even while the control is
		/// hidden. Removing an entry rebuilds the plot only while the control is shown.
		/// </summary>
		public void AddAdditionalEntry(GaltaVan.LabAssistant.UI.Plots.TablePlotter.PlotEntry plotEntry)
		{
			additionalEntries.Add(plotEntry);
			UpdateSelectedSignals();
		}

		public void RemoveAdditionalEntry(GaltaVan.LabAssistant.UI.Plots.TablePlotter.PlotEntry plotEntry)
		{
			additionalEntries.Remove(plotEntry);
			if (shown)
				UpdatePlotter();
		}

		/// <summary>
		/// Returns the first scalar axis whose unit is time, or whose unit is sections and whose
		/// axis type is time. Returns null when there is no plotter or no such axis.
		/// </summary>
		private ScalarAxis ExtractTimeAxis()
		{
			if (plotter != null)
			{
				foreach (Axis axis in plotter.getPlotControl().getAxes())
				{
					ScalarAxis scAxis = axis as ScalarAxis;
					if (scAxis != null)
					{
						if (scAxis.UnitType == AxisUnitType.Time ||
							(scAxis.UnitType==AxisUnitType.Section &&
								scAxis.AxisType == AxisType.Time))
						{
							return scAxis;
						}
					}
				}
			}
			return null;
		}

		protected virtual void OnPlotUpdated(EventArgs e)
		{
			if (PlotUpdated != null) PlotUpdated(this, e);
		}

		private void plotter_PlotUpdated(object source, EventArgs e)
		{
			ScalarAxis timeAxis = ExtractTimeAxis();

			// When the plot now has a different time axis object, the range handler moves from the
			// old axis to the new one, so only one axis reports changes. The saved range is then
			// applied to the new axis.
			if (timeAxis != currTimeAxis)
			{
				if (currTimeAxis != null)
				{
					currTimeAxis.AxisRangeChanged -= new EventHandler(currTimeAxis_AxisRangeChanged);
				}
				currTimeAxis = timeAxis;
				if (currTimeAxis != null)
				{
					currTimeAxis.AxisRangeChanged += new EventHandler(currTimeAxis_AxisRangeChanged);
				}
				UpdateTimeAxis();
			}

			OnPlotUpdated(e);
		}

		public TablePlotter Plotter
		{
			get
			{
				return plotter;
			}
		}

		/// <summary>
		/// Requires Init to have created the plotter first.
		/// </summary>
		public PlotControl PlotControl
		{
			get
			{
				return plotter.getPlotControl();
			}
		}

		/// <summary>
		/// Rebuilds all entries while the plotter is suspended. The provider's tables and names are
		/// parallel arrays indexed by signal number: show signals {2, 0} plots tables[2] and then
		/// tables[0]. A null table is skipped.
		/// </summary>
		private void UpdatePlotter()
		{
			plotter.suspend();
			plotter.removeAllEntries();

			int[] showSignals = showSignalsProvider.GetShowSignals();
			TableValue[] signalTables = showSignalsProvider.GetSignalTables();
			string[] signalNames = showSignalsProvider.GetSignalNames();

			for (int i = 0; i < showSignals.Length; i++)
			{
				int signalIndex = showSignals[i];
				TableValue table = signalTables[signalIndex];
				if (table != null)
				{
					TablePlotter.TablePlotEntry entry = TablePlotter.ExtractSectionizedDefaultTablePlot(table,
						signalNames[signalIndex]);

					plotter.AddEntry(entry);
				}
			}

			foreach (TablePlotter.PlotEntry entry in additionalEntries)
			{
				plotter.AddEntry(entry);
			}
			plotter.resume();
		}

		/// <summary>
		/// The list is synced only when there is more than one table, since the list is hidden
		/// otherwise. Every item is deselected first, and then the provider's indices are selected.
		/// settingSignals is set around this, so the change events raised here are ignored.
		/// </summary>
		private void UpdateSelectedSignals()
		{
			settingSignals = true;
			signalsList.BeginUpdate();

			if (showSignalsProvider.GetSignalTables().Length > 1)
			{
				int[] showSignals = showSignalsProvider.GetShowSignals();

				for (int i = 0; i < signalsList.Items.Count; i++)
				{
					signalsList.SetSelected(i, false);
				}

				for (int i = 0; i < showSignals.Length; i++)
				{
					signalsList.SetSelected(showSignals[i], true);
				}
			}

			UpdatePlotter();

			signalsList.EndUpdate();
			settingSignals = false;
		}

		/// <summary>
		/// Fills the list with the signal names and shows it when there are two or more tables.
		/// With one table or none, the panel is hidden.
		/// </summary>
		private void UpdateSignalsList()
		{
			if (showSignalsProvider == null)
			{
				return;
			}

			int signalTablesLength = showSignalsProvider.GetSignalTables().Length;

			if (signalTablesLength > 1)
			{
				signalsList.Items.Clear();
				signalsList.Items.AddRange(showSignalsProvider.GetSignalNames());

				if (!signalsVisible)
				{
					signalsVisible = true;
					signalsPanel.Visible = true;
				}
			}
			else if (signalsVisible)
			{
				signalsVisible = false;
				signalsPanel.Visible = false;
			}
		}

		/// <summary>
		/// The message is shown only if its RTF is non-empty and, outside design mode with
		/// multiSignalMessageOnly set, the provider has more than one table. When shown, the label
		/// is trimmed to its text height and the panel is resized to the label height plus the
		/// padding.
		/// </summary>
		private void UpdateMessageLabel()
		{
			bool messageDisplayerd = (messageText.Rtf.Length > 0);

			if (!DesignMode && multiSignalMessageOnly)
			{
				// if there are no show signals providers, or if there is only one
				// signal table

				if (showSignalsProvider == null ||
					showSignalsProvider.GetSignalTables().Length <= 1)
				{
					messageDisplayerd = false;
				}
			}

			if (!messageDisplayerd)
			{
				messageLabel.RTF = messageText.Rtf;
				if (messageVisible)
				{
					messageVisible = false;
					messagePanel.Visible = false;
				}

			
			}
			else
			{
				messageLabel.RTF = messageText.Rtf;
				messageLabel.Trim(TrimDirection.Height);
				messageVisible = true;
				messagePanel.Height = messageLabel.Height + messagePanelExtraHeight;
				messagePanel.Visible = true;

			}
		}

		/// <summary>
		/// Recomputing the message on every layout keeps the panel height in step with how the text
		/// wraps at the new width.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout (e);
		    UpdateMessageLabel();
		}

		private void showSignalsProvider_ShowSignalsChanged(object source, EventArgs e)
		{
			UpdateSelectedSignals();
		}

		void IDisplayStateListener.OnShow()
		{
			// The shown flag makes OnShow and OnHide idempotent, so handlers are never added or
			// removed twice.
			if (!shown)
			{
				shown = true;

				if (showSignalsProvider != null)
				{
					showSignalsProvider.ShowSignalsChanged += new EventHandler(showSignalsProvider_ShowSignalsChanged);
				}

				if (plotter != null)
				{
					plotter.Start();
				}
			}
		}

		void IDisplayStateListener.OnHide()
		{
			if (shown)
			{
				if (plotter != null)
				{
					plotter.Stop();
				}

				if (showSignalsProvider != null)
				{
					showSignalsProvider.ShowSignalsChanged -= new EventHandler(showSignalsProvider_ShowSignalsChanged);
				}


				shown = false;
			}
		}

		[DefaultValue("")]
		public string MessageText
		{
			get
			{
				return messageText.Rtf;
			}

			set
			{
				messageText = RichTextString.FromRtf(value);

				UpdateMessageLabel();
			}
		}

		[DefaultValue(true)]
		public bool MultiSignalMessageOnly
		{
			get
			{
				return multiSignalMessageOnly;
			}

			set
			{
				if (value != multiSignalMessageOnly)
				{
					multiSignalMessageOnly = value;
					UpdateMessageLabel();
				}
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.signalsPanel = new System.Windows.Forms.Panel();
			this.signalsLabel = new System.Windows.Forms.Label();
			this.signalsList = new DropDownMultiSelectListBox();
			this.messagePanel = new System.Windows.Forms.Panel();
			this.messageLabel = new GaltaVan.UI.RichTextLabel();
			this.signalsPanel.SuspendLayout();
			this.messagePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// plotControl
			// 

			this.plotControl.AutoScaleX = false;
			this.plotControl.AutoScaleY = false;
			this.plotControl.BackColor = System.Drawing.Color.Black;
			this.plotControl.BoundingRectColor = System.Drawing.Color.White;
			this.plotControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.plotControl.HasHorizontalScroller = true;
			this.plotControl.Location = new System.Drawing.Point(0, 71);
			this.plotControl.MajorGridLineColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(255)));
			this.plotControl.MajorTickColor = System.Drawing.Color.White;
			this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MinorTickColor = System.Drawing.Color.White;
			this.plotControl.Name = "plotControl";
			this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.ZoomRect;
			this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.plotControl.Size = new System.Drawing.Size(460, 283);
			this.plotControl.TabIndex = 59;
			this.plotControl.TickTextColor = System.Drawing.Color.White;
			this.plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// signalsPanel
			// 
			this.signalsPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.signalsLabel,
																					   this.signalsList});
			this.signalsPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.signalsPanel.Name = "signalsPanel";
			this.signalsPanel.Size = new System.Drawing.Size(460, 28);
			this.signalsPanel.TabIndex = 63;
			// 
			// signalsLabel
			// 
			this.signalsLabel.Location = new System.Drawing.Point(0, 4);
			this.signalsLabel.Name = "signalsLabel";
			this.signalsLabel.Size = new System.Drawing.Size(110, 13);
			this.signalsLabel.TabIndex = 64;
			this.signalsLabel.Text = "Show signal(s) from:";
			// 
			// signalsList
			// 
			this.signalsList.BackColor = System.Drawing.SystemColors.Window;
			this.signalsList.BorderStyle = GaltaVan.UI.ControlBorderStyle.Sunken;
			this.signalsList.Location = new System.Drawing.Point(114, 2);
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(234, 21);
			this.signalsList.TabIndex = 63;
			this.signalsList.Text = "dropDownCheckedListBox1";
			this.signalsList.MergeNumericStrings = true;
			this.signalsList.SelectedIndexChanged +=new EventHandler(signalsList_SelectedIndexChanged);
			// 
			// messagePanel
			// 
			this.messagePanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.messageLabel});
			this.messagePanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.messagePanel.Location = new System.Drawing.Point(0, 28);
			this.messagePanel.Name = "messagePanel";
			this.messagePanel.Size = new System.Drawing.Size(460, 38);
			this.messagePanel.TabIndex = 65;

			// 
			// messageLabel
			// 
			this.messageLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.messageLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Hidden;
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.RTF = null;
			this.messageLabel.Size = new System.Drawing.Size(460, 28);
			this.messageLabel.TabIndex = 61;
			this.messageLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Hidden;
			this.messageLabel.WordWrap = true;
			// 
			// ShowSignalsControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.plotControl,
																		  this.messagePanel,
																		  this.signalsPanel});
			this.Name = "ShowSignalsControl";
			this.Size = new System.Drawing.Size(460, 354);
			this.signalsPanel.ResumeLayout(false);
			this.messagePanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion


		private void messageLabel_Resize(object sender, EventArgs e)
		{
			// Note that if the Text is changed, change it first, then trim
		 	messageLabel.Trim(TrimDirection.Height);
		}

		private void showSignalsState_StateChanged(object sender, EventArgs e)
		{
		}

		private void currTimeAxis_AxisRangeChanged(object sender, EventArgs e)
		{
			// The axis autoscale mode decides what is remembered: startinguncheck stores the
			// visible length, and start stores the lower bound as StartTime. Other modes leave the
			// state unchanged.
			switch (currTimeAxis.getStandardAutoScale())
			{
				case StandardAutoscale.startinguncheck:  
					showSignalsState.RangeLength = (DoubleEx)
						currTimeAxis.AxisRange.Length;
					break;
				case StandardAutoscale.start:
					showSignalsState.StartTime = 
						AbsTime.FromDouble(currTimeAxis.AxisRange.From);
					break;
			}
		}

		private void signalsList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (settingSignals)
			{
				return;				
			}

			// The selected indices are copied into an array and handed to the provider, which owns
			// the selection.
			DropDownMultiSelectListBox ld = (DropDownMultiSelectListBox) sender;
			int[] showSignals = new int[ld.SelectedIndices.Count];
			for (int i = 0; i < ld.SelectedIndices.Count; i++)
			{
				showSignals[i] = ld.SelectedIndices[i];
			}

			showSignalsProvider.SetShowSignals(showSignals);
		}

		/// <summary>
		/// Mirrors the plotter's show-sections setting into the state's flags. The State setter
		/// raises StateChanged on every assignment.
		/// </summary>
		private void plotter_ShowSectionsChanged(object sender, EventArgs e)
		{
			if (showSignalsState != null)
			{
				PlotterState state = showSignalsState.State;
				if (plotter.ShowSections)
	 			{
					state.Flags = state.Flags | PlotterStateFlags.ShowSections;
				}
				else
				{
					state.Flags = state.Flags & ~PlotterStateFlags.ShowSections;
				}
				showSignalsState.State = state;
			}
		}
	}

	/// <summary>
	/// Holds the plot options and state, plus the saved and default time window. StartTime and
	/// RangeLength raise StateChanged only when their value changes.
	/// </summary>
	public sealed class ShowSignalsState
	{
		PlotterOptions options;
		PlotterState state;
		bool includeExperimentStart;
		AbsTime defaultStartTime;
		DoubleEx defaultRangeLength;
		AbsTime startTime;
		DoubleEx rangeLength;

		public event EventHandler StateChanged;

		/// <summary>
		/// Uses the same default options and initial state as the matching Init overload of
		/// ShowSignalsControl.
		/// </summary>
		public ShowSignalsState(bool includeExperimentStart, bool scaleRight)
		{
			this.includeExperimentStart = includeExperimentStart;
			options = PlotterOptions.isScaleLeft | PlotterOptions.allAuto;
			state = TablePlotter.ExperimentState;

			if (scaleRight)
			{
				options = options | PlotterOptions.isScaleRight;
			}
		}

		public ShowSignalsState(bool includeExperimentStart,
			PlotterOptions options, PlotterState state)
		{
			this.includeExperimentStart = includeExperimentStart;
			this.options = options;
			this.state = state;
		}

		private void OnStateChanged(EventArgs e)
		{
			if (StateChanged != null) StateChanged(this, e);
		}

		public PlotterOptions Options
		{
			get
			{
				return options;
			}
		}

		public PlotterState State
		{
			get
			{
				return state;
			}

			set
			{
				state = value;
				OnStateChanged(EventArgs.Empty);
			}
		}

		public AbsTime StartTime
		{
			get
			{
				return startTime;

			}

			set
			{
				if (startTime != value)
				{
					startTime = value;
					OnStateChanged(EventArgs.Empty);
				}
			}
		}

		public DoubleEx RangeLength
		{
			get
			{
				return rangeLength;

			}

			set
			{
				if (rangeLength != value)
				{
					rangeLength = value;
					OnStateChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// The default range length and the default start time exclude each other: setting one
		/// resets the other to Undefined. This is why Init finds at most one of them valid.
		/// </summary>
		public DoubleEx DefaultRangeLength
		{
			get
			{
				return defaultRangeLength;
			}

			set
			{
				if (defaultRangeLength != value)
				{
					defaultStartTime = AbsTime.Undefined;
					defaultRangeLength = value;
					OnStateChanged(EventArgs.Empty);
				}
			}
		}

		public AbsTime DefaultStartTime
		{
			get
			{
				return defaultStartTime;
			}

			set
			{
				if (defaultStartTime != value)
				{
					defaultRangeLength = DoubleEx.Undefined;
					defaultStartTime = value;
					OnStateChanged(EventArgs.Empty);
				}
			}
		}
}
}
