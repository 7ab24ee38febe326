/*
 * A dialog for picking one signal from a list run by a SignalSelector and setting its reaction
 * start and range, either in three date-time pickers or by dragging markers on a plot. OnLoad
 * builds a TablePlotter on plotPanel, and each selection change goes through UpdateSelectedSignal,
 * which plots the signal and fills the pickers from it. Every picker edit or marker drop runs an
 * Update method that clamps the value against its neighbours, writes it into the signal and
 * redraws the markers that EventPlotDataArray reads from the pickers. settingDateTimes mutes the
 * picker handlers while the pickers are filled in code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.AnalysisCore;

namespace GaltaVan.LabAssistant.Analysis
{
	/// <summary>
	/// Summary description for SelectSignalForm.
	/// </summary>
	internal class SelectSignalForm : TopLevelForm
	{
		/// <summary>
		/// Controls are protected so a subclass's InitializeComponent can configure them, as the
		/// compatibility form does with signalsList's columns.
		/// </summary>
		protected Label label4;
		protected GroupBox groupBox1;
		protected GroupBox groupBox2;
		private System.ComponentModel.Container components = null;
		
		protected ListView signalsList;
		protected Button bnBrowse;
		protected ComboBox cbResults;
		protected Button bnCancel;
		protected Button bnOK;
		protected Panel plotPanel;
		protected Label label1;
		protected Label label2;
		protected Label label3;
		protected FormattedDateTimePicker dtRangeEnd;
		protected FormattedDateTimePicker dtRangeStart;
		protected FormattedDateTimePicker dtReactionStart;

		/// <summary>
		/// Null until OnLoad; handle events, UpdateSelectedSignal and selector_SelectedIndexChanged
		/// return or skip work while it is null.
		/// </summary>
		private TablePlotter plotter = null;
		protected CheckBox cbFilter;
		/// <summary>
		/// Null after the parameterless constructor; OnLoad checks for that, but ResultsFile, the
		/// signal getters and the Update methods require a selector.
		/// </summary>
		private SignalSelector selector;
		/// <summary>
		/// True while UpdateSelectedSignal writes all three pickers, so their ValueChanged handlers
		/// don't clamp a new value against one left over from the previous signal.
		/// </summary>
		private bool settingDateTimes = false;

		// Section indices
		private const int IndexReactionStart = 0;
		/// <summary>
		/// These indices match the positions in EventPlotDataArray.getDataAt, so an eventIndex
		/// reported by EventMover selects the picker of the same marker.
		/// </summary>
		private const int IndexRangeStart = 1;
		private const int IndexRangeEnd = 2;

		public SelectSignalForm()
		{
			InitializeComponent();
			// OK stays disabled until selector_SelectedIndexChanged sees at least one selected
			// signal.
			this.bnOK.Enabled = false;
		}

		public SelectSignalForm(SignalSelector selector, AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals)
		{
			InitializeComponent();


			this.bnOK.Enabled = false;

			this.selector = selector;

			// The selector takes over the results combo, browse button, filter checkbox and list,
			// filling and filtering the list itself.
			selector.Init( 
				this.cbResults, 
				this.bnBrowse, 
				this.cbFilter, 
				this.signalsList, 
				false, 
				currentSignals, 
				excludeSignals );
		}

		/// <summary>
		/// Appends after any columns already set up by InitializeComponent.
		/// </summary>
		public void AddSignalColumn(ColumnInfo columnInfo)
		{
			ColumnHeader ch = new ColumnHeader();
			ch.Text = columnInfo.Text;
			ch.Width = columnInfo.Width;
			this.signalsList.Columns.Add( ch );
		}

		public void AddSignalColumn(string name, int width)
		{
			ColumnInfo colInfo = new ColumnInfo( name, width );
			this.AddSignalColumn( colInfo );
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			
			const PlotterOptions plotterOptions = PlotterOptions.Sectionized | 
				PlotterOptions.SectionAxesControl | 
				PlotterOptions.NoDataSelection;
			PlotterState plotterState = new PlotterState(StandardAutoscale.None, StandardAutoscale.All);
			plotter = new TablePlotter(plotPanel, PlotterElement.YColumn, plotterOptions, plotterState);
			
			plotter.ShowSections = true;
			plotter.PlotUpdated += new EventHandler(tablePlotter_plotUpdated);
			plotter.getPlotControl().InteractorsChanged += new EventHandler(plotControl_InteractorsChanged);

			// Created before the plotter starts so tablePlotter_plotUpdated can build its marker
			// plot part from it.
			eventPlotDataArray = new EventPlotDataArray(this);

			// If we have already created our handle, the handle created event will not be called
			if (IsHandleCreated)
				plotter.Start();

			// One selected index shows that signal; zero or several clear and lock the pickers.
			if (selector != null)
			{
				// Select the active signal
				int[] selectedIndices = selector.GetSelectedIndices();

				if (selectedIndices.Length == 1)
					UpdateSelectedSignal(selectedIndices[0]);
				else
					UpdateSelectedSignal(-1);
			}
			
         
		}

		internal ResultsDocument ResultsFile
		{
			get
			{
				return selector.ResultsFile;
			}
			set
			{
				selector.ResultsFile = value;
			}
		}

      internal void SetSelectedSignal(AmpouleAnalysisSignal signal)
      {
         selector.SetSelectedSignal(signal);
      }

      public AmpouleAnalysisSignal GetSelectedSignal()
		{
			// Returns null unless exactly one signal is selected.
			AnalysisSignal[] selectedSignals = selector.GetSelectedSignals();
			
			if (selectedSignals.Length == 1)
				return (AmpouleAnalysisSignal)selectedSignals[0];
			else
				return null;
		}

      internal AmpouleAnalysisSignal[] GetAllSignals()
      {
         AmpouleAnalysisSignal[] retval =
            new AmpouleAnalysisSignal[selector.SignalCollection.Count];

         selector.SignalCollection.CopyTo(retval, 0);

         return retval;
      }

		/// <summary>
		/// Together with the IsHandleCreated check in OnLoad, the plotter starts whether the handle
		/// exists before or after loading, and restarts if the handle is recreated.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);
			
			if (plotter != null)
				plotter.Start();
		}

		/// <summary>
		/// The plotter is stopped before the base class tears down the handle.
		/// </summary>
		protected override void OnHandleDestroyed(EventArgs e)
		{
			if (plotter != null)
				plotter.Stop();
			
			base.OnHandleDestroyed (e);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{	
				// The plotter may already have been stopped by OnHandleDestroyed; it is stopped
				// here as well when disposing.
				if (plotter != null)
					plotter.Stop();

				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// index points into selector.SignalCollection, and -1 means no single signal. Plot entries
		/// are always cleared first, so at most one signal is plotted.
		/// </summary>
		void UpdateSelectedSignal(int index)
		{
			if (plotter == null)
				return;

			plotter.removeAllEntries();

			int[] selectedIndices = selector.GetSelectedIndices();

			if (index >= 0)
			{
				AnalysisSignalCollection analysisSignals = selector.SignalCollection;
				AmpouleAnalysisSignal signal = (AmpouleAnalysisSignal)analysisSignals[index];
				double firstRangeValue, lastRangeValue;
				
				// The table is locked only while the first and last time values are read; the time
				// column must hold at least one row.
				TableValue tableValue = (GaltaVan.DataSets.TableValue)signal.SignalReference.GetReferencedValue(false);

				using (var l = tableValue.lockNonRecursive(1))
				{
               IDoubleVector timeColumn =
                  tableValue.getTimeColumn(signal.TimeColumn);

               // These bounds are the fallbacks: with times 100 to 900 and no stored values, the
               // reaction start becomes 100 and the range 100 to 900.
               firstRangeValue = timeColumn[0];
               lastRangeValue = timeColumn[timeColumn.Count - 1];
				}

				settingDateTimes = true;

				dtReactionStart.AbsTimeValue = signal.ReactionStart.Valid ? signal.ReactionStart : AbsTime.FromDouble(firstRangeValue);

				AbsTime rangeStart = AbsTime.Undefined;
				AbsTime rangeEnd = AbsTime.Undefined;
				if (signal.Range.IsValid)
				{
					rangeStart = AbsTime.FromDouble(signal.Range.From);
					rangeEnd = AbsTime.FromDouble(signal.Range.To);
				}
				else
				{
					// The range is invalid, we use
					// the full range instead
					rangeStart = AbsTime.FromDouble(firstRangeValue);
					rangeEnd = AbsTime.FromDouble(lastRangeValue); 
				}
					
				dtRangeStart.AbsTimeValue = rangeStart;
				dtRangeEnd.AbsTimeValue = rangeEnd;

				// Pickers are made editable again after the no-selection branch locked them.
				dtReactionStart.ReadOnly = false;
				dtRangeStart.ReadOnly = false;
				dtRangeEnd.ReadOnly = false;
				
				// The flag is cleared before the Update calls so they run. Their order matters:
				// with a reaction start of 500 and a range start of 300, UpdateReactionStart moves
				// the reaction start to 300, and the range checks then see consistent values
				// before all three are written back into the signal.
				settingDateTimes = false;

				UpdateReactionStart();
				UpdateRangeStart();
				UpdateRangeEnd();

				// The curve plots the signal's YColumn against its TimeColumn, named as the
				// collection names the signal.
				TablePlotter.TablePlotEntry entry = new TablePlotter.SectionizedTablePlotEntry(
					analysisSignals.GetSignalName(signal),
					tableValue, 
					signal.TimeColumn, 
					signal.YColumn);

				plotter.AddEntry(entry);
			}
			else
			{
				// With no single signal, the pickers are blanked and locked, and no signal is
				// changed.
				dtReactionStart.Undefined = true;
				dtReactionStart.ReadOnly = true;
				dtRangeStart.Undefined = true;
				dtRangeStart.ReadOnly = true;
				dtRangeEnd.Undefined = true;
				dtRangeEnd.ReadOnly = true;
			}

		}

		/// <summary>
		/// Wired to signalsList in the designer; before OnLoad the method returns early and leaves
		/// OK untouched.
		/// </summary>
		void selector_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (plotter == null)
				return;

			int[] selectedIndices = selector.GetSelectedIndices();

			if (selectedIndices.Length == 1)
				UpdateSelectedSignal(selectedIndices[0]);
			else
				UpdateSelectedSignal(-1);
			
			// MultiSelect is off, so this enables OK for exactly one selected signal.
			this.bnOK.Enabled = (selectedIndices.Length > 0);
		
		}



      /// <summary>
      /// Finds the first scalar x axis
      /// </summary>
      private ScalarAxis FindXAxis()
      {
         // Only the first X axis is checked: if it isn't a ScalarAxis, null is returned even if a
         // later one is.
         Axis[] axes = (plotter.getPlotControl().getAxes());
         for (int i = 0; i < axes.Length; ++i)
            if (axes[i].AxisType == AxisType.X)
               return axes[i] as ScalarAxis;

         return null;
      }
      /// <summary>
      /// Each plot update adds a fresh EventPlotPart, and the existing mover is pointed at it, or a
      /// mover is created on the first update.
      /// </summary>
      private void tablePlotter_plotUpdated( object source, EventArgs e)
      {
         ScalarAxis xAxis = FindXAxis();
         if (xAxis != null)
         {
            eventPlotPart = new EventPlotPart(xAxis, AxisType.X, eventPlotDataArray);
            plotter.getPlotControl().addPlotPart(eventPlotPart);
         }
         else
            eventPlotPart = null;

          // If no scalar X axis existed earlier, AddEventMover created nothing, so creation is
          // retried here.
          if (eventMover == null)
             AddEventMover();
          else
             eventMover.SingleEventPlotPart = eventPlotPart;
      }

      private void AddEventMover()
      {
         PlotControl plotControl = plotter.getPlotControl();
         if (eventPlotPart != null)
         {
            // The mover's EventMove and EventMoving events are handled by this form.
            eventMover = new EventMover(plotControl.getPlotContainer(), eventPlotPart);

            eventMover.EventMove += new EventMoveEventHandler(eventMover_eventMoved);
            eventMover.EventMoving += new EventMoveEventHandler(eventMover_eventMoving);

            plotControl.AddInteractor(eventMover, true);
         }
      }

      EventMover eventMover;
      EventPlotPart eventPlotPart;
      EventPlotDataArray eventPlotDataArray;

      /// <summary>
      /// Keeps the reaction start at or before the range start: 12:05 against a range start of
      /// 12:00 becomes 12:00. The markers are redrawn even without a single selection.
      /// </summary>
      void UpdateReactionStart()
      {
         AnalysisSignal[] signals = selector.GetSelectedSignals();
         if (signals.Length == 1)
         {
            if (this.dtReactionStart.getDoubleValue() > this.dtRangeStart.getDoubleValue())
               this.dtReactionStart.AbsTimeValue = this.dtRangeStart.AbsTimeValue;

            ((AmpouleAnalysisSignal)signals[0]).ReactionStart = this.dtReactionStart.AbsTimeValue;
         }
         if (eventPlotDataArray != null)
            eventPlotDataArray.DataChanged();
      }

      /// <summary>
      /// The range start is first clamped to at most the range end, then to at least the reaction
      /// start, so the second check wins. For example, reaction 10, start 5, end 20 gives a start
      /// of 10.
      /// </summary>
      void UpdateRangeStart()
      {
         AnalysisSignal[] signals = selector.GetSelectedSignals();
         if (signals.Length == 1)
         {
            if (this.dtRangeStart.getDoubleValue() > this.dtRangeEnd.getDoubleValue())
               this.dtRangeStart.AbsTimeValue = this.dtRangeEnd.AbsTimeValue;

            if (this.dtRangeStart.getDoubleValue() < this.dtReactionStart.getDoubleValue())
               this.dtRangeStart.AbsTimeValue = this.dtReactionStart.AbsTimeValue;

            // The range is read, changed and set back on the signal through its property.
            Range range = ((AmpouleAnalysisSignal)signals[0]).Range;
            range.From = this.dtRangeStart.getDoubleValue();
            ((AmpouleAnalysisSignal)signals[0]).Range = range;
         }
         if (eventPlotDataArray != null)
            eventPlotDataArray.DataChanged();
      }

      /// <summary>
      /// Only the range start bounds the end: an end of 3 with a start of 8 becomes 8.
      /// </summary>
      void UpdateRangeEnd()
      {
         AnalysisSignal[] signals = selector.GetSelectedSignals();
         if (signals.Length == 1)
         {
            if (this.dtRangeEnd.getDoubleValue() < this.dtRangeStart.getDoubleValue())
               this.dtRangeEnd.AbsTimeValue = this.dtRangeStart.AbsTimeValue;

            Range range = ((AmpouleAnalysisSignal)signals[0]).Range;
            range.To = this.dtRangeEnd.getDoubleValue();
            ((AmpouleAnalysisSignal)signals[0]).Range = range;
         }
         if (eventPlotDataArray != null)
            eventPlotDataArray.DataChanged();
      }

      /// <summary>
      /// A three-row marker source that reads the pickers on every call, so a redraw always shows
      /// their current values.
      /// </summary>
      private class EventPlotDataArray : PlotDataArray
      {
         SelectSignalForm owner;

         internal EventPlotDataArray(SelectSignalForm owner)
         {
            this.owner = owner;
         }

         #region Implementation of PlotDataArray
         public override int getNumData()
         {
            return 3;
         }

         /// <summary>
         /// Column 0 takes the marker's x value and column 1 its label; any other position leaves
         /// plotData as it was.
         /// </summary>
         public override bool getDataAt(int pos, PlotData plotData)
         {
            switch(pos)
            {
               case 0:
                  plotData.entries[0].val = owner.dtReactionStart.getDoubleValue();
                  plotData.entries[1].data = "Reaction start";
                  break;

               case 1:
                  plotData.entries[0].val = owner.dtRangeStart.getDoubleValue();
                  plotData.entries[1].data = "Range start";
                  break;

               case 2:
                  plotData.entries[0].val = owner.dtRangeEnd.getDoubleValue();
                  plotData.entries[1].data = "Range end";
                  break;
            }
            return false;
         }
         public override PlotDataType[] getDataTypes()
         {
            // Reaction start, range from, range to (x), plus name (string - info)
            PlotDataType[] types = new PlotDataType[2];
            types[1] = PlotDataType.Label;
            return types;
         }
         #endregion Implementation of PlotDataArray

         /// <summary>
         /// Calls the plotter, which OnLoad creates before this object.
         /// </summary>
         internal void DataChanged()
         {
            base.DataChanged ();
            owner.plotter.getPlotControl().updatePlot();
         }
      }


      /// <summary>
      /// Notify changeall range value change
      /// </summary>
      void eventMover_eventMoved(object source, EventMoveEventArgs e)
      {
         // The marker index selects the picker; the matching Update method then clamps the value
         // and stores it in the signal. An unknown index is ignored.
         switch (e.eventIndex)
         {
            case IndexReactionStart:
               this.dtReactionStart.setDoubleValue(e.pos);
               this.UpdateReactionStart();
               break;
            case IndexRangeStart:
               this.dtRangeStart.setDoubleValue(e.pos);
               this.UpdateRangeStart();
               break;
            case IndexRangeEnd:
               this.dtRangeEnd.setDoubleValue(e.pos);
               this.UpdateRangeEnd();
               break;
         }
      }

      /// <summary>
      /// Intermediate drag positions are ignored; the pickers and the signal change only on
      /// EventMove.
      /// </summary>
      void eventMover_eventMoving(object source, EventMoveEventArgs e)
      {
      }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.bnCancel = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cbFilter = new System.Windows.Forms.CheckBox();
			this.signalsList = new System.Windows.Forms.ListView();
			this.bnBrowse = new System.Windows.Forms.Button();
			this.bnOK = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.dtRangeEnd = new GaltaVan.UI.FormattedDateTimePicker();
			this.label2 = new System.Windows.Forms.Label();
			this.dtRangeStart = new GaltaVan.UI.FormattedDateTimePicker();
			this.label1 = new System.Windows.Forms.Label();
			this.plotPanel = new System.Windows.Forms.Panel();
			this.dtReactionStart = new GaltaVan.UI.FormattedDateTimePicker();
			this.cbResults = new System.Windows.Forms.ComboBox();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// bnCancel
			// 
			this.bnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnCancel.Location = new System.Drawing.Point(452, 504);
			this.bnCancel.Name = "bnCancel";
			this.bnCancel.TabIndex = 14;
			this.bnCancel.Text = "Cancel";
			// 
			// label4
			// 
			this.label4.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label4.Location = new System.Drawing.Point(8, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 9;
			this.label4.Text = "Results file:";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.cbFilter);
			this.groupBox1.Controls.Add(this.signalsList);
			this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBox1.Location = new System.Drawing.Point(10, 58);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(518, 134);
			this.groupBox1.TabIndex = 8;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Measurements";
			// 
			// cbFilter
			// 
			this.cbFilter.Checked = true;
			this.cbFilter.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbFilter.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbFilter.Location = new System.Drawing.Point(12, 20);
			this.cbFilter.Name = "cbFilter";
			this.cbFilter.Size = new System.Drawing.Size(432, 16);
			this.cbFilter.TabIndex = 8;
			this.cbFilter.Text = "Filter signals";
			// 
			// signalsList
			// 
			this.signalsList.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.signalsList.FullRowSelect = true;
			this.signalsList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.signalsList.HideSelection = false;
			this.signalsList.Location = new System.Drawing.Point(10, 44);
			this.signalsList.MultiSelect = false;
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(496, 82);
			this.signalsList.TabIndex = 6;
			this.signalsList.View = System.Windows.Forms.View.Details;
			this.signalsList.SelectedIndexChanged += new System.EventHandler(this.selector_SelectedIndexChanged);
			// 
			// bnBrowse
			// 
			this.bnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnBrowse.Location = new System.Drawing.Point(436, 26);
			this.bnBrowse.Name = "bnBrowse";
			this.bnBrowse.TabIndex = 11;
			this.bnBrowse.Text = "Browse";
			// 
			// bnOK
			// 
			this.bnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.bnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnOK.Location = new System.Drawing.Point(372, 504);
			this.bnOK.Name = "bnOK";
			this.bnOK.TabIndex = 12;
			this.bnOK.Text = "OK";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.dtRangeEnd);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.dtRangeStart);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.plotPanel);
			this.groupBox2.Controls.Add(this.dtReactionStart);
			this.groupBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBox2.Location = new System.Drawing.Point(10, 198);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(518, 300);
			this.groupBox2.TabIndex = 18;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Select reaction start and range";
			this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(358, 18);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(80, 16);
			this.label3.TabIndex = 26;
			this.label3.Text = "Range end:";
			// 
			// dtRangeEnd
			// 
			this.dtRangeEnd.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.dtRangeEnd.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dtRangeEnd.Location = new System.Drawing.Point(358, 38);
			this.dtRangeEnd.Modified = false;
			this.dtRangeEnd.Name = "dtRangeEnd";
			this.dtRangeEnd.Size = new System.Drawing.Size(150, 20);
			this.dtRangeEnd.TabIndex = 25;
			this.dtRangeEnd.ValueChanged += new System.EventHandler(this.dtRangeEnd_ValueChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(202, 18);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(80, 16);
			this.label2.TabIndex = 24;
			this.label2.Text = "Range start:";
			// 
			// dtRangeStart
			// 
			this.dtRangeStart.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.dtRangeStart.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dtRangeStart.Location = new System.Drawing.Point(202, 38);
			this.dtRangeStart.Modified = false;
			this.dtRangeStart.Name = "dtRangeStart";
			this.dtRangeStart.Size = new System.Drawing.Size(150, 20);
			this.dtRangeStart.TabIndex = 23;
			this.dtRangeStart.ValueChanged += new System.EventHandler(this.dtRangeStart_ValueChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 22;
			this.label1.Text = "Reaction start:";
			// 
			// plotPanel
			// 
			this.plotPanel.Location = new System.Drawing.Point(10, 70);
			this.plotPanel.Name = "plotPanel";
			this.plotPanel.Size = new System.Drawing.Size(496, 216);
			this.plotPanel.TabIndex = 21;
			// 
			// dtReactionStart
			// 
			this.dtReactionStart.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.dtReactionStart.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dtReactionStart.Location = new System.Drawing.Point(10, 40);
			this.dtReactionStart.Modified = false;
			this.dtReactionStart.Name = "dtReactionStart";
			this.dtReactionStart.Size = new System.Drawing.Size(150, 20);
			this.dtReactionStart.TabIndex = 20;
			this.dtReactionStart.ValueChanged += new System.EventHandler(this.dtReactionStart_ValueChanged);
			// 
			// cbResults
			// 
			this.cbResults.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbResults.Location = new System.Drawing.Point(10, 28);
			this.cbResults.Name = "cbResults";
			this.cbResults.Size = new System.Drawing.Size(424, 21);
			this.cbResults.TabIndex = 19;
			// 
			// SelectSignalForm
			// 
			this.AcceptButton = this.bnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.bnCancel;
			this.ClientSize = new System.Drawing.Size(538, 534);
			this.Controls.Add(this.cbResults);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.bnCancel);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.bnBrowse);
			this.Controls.Add(this.bnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectSignalForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Measurement";
			this.Load += new System.EventHandler(this.SelectSignalForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void SelectSignalForm_Load(object sender, System.EventArgs e)
		{
		
		}

		private void groupBox2_Enter(object sender, System.EventArgs e)
		{
		
		}

		private void dtReactionStart_ValueChanged(object sender, System.EventArgs e)
		{
			// Skipped while UpdateSelectedSignal fills the pickers; that method runs the Update
			// calls itself afterwards.
			if (!settingDateTimes)
				this.UpdateReactionStart();
		}

		private void dtRangeStart_ValueChanged(object sender, System.EventArgs e)
		{
			if (!settingDateTimes)
				this.UpdateRangeStart();
		}

		private void dtRangeEnd_ValueChanged(object sender, System.EventArgs e)
		{
			if (!settingDateTimes)
				this.UpdateRangeEnd();
		}

      /// <summary>
      /// If the current mover is no longer among the plot control's interactors, AddEventMover
      /// builds and registers a new one.
      /// </summary>
      private void plotControl_InteractorsChanged(object source, EventArgs e)
      {
         PlotControl plotControl = plotter.getPlotControl();

         if (!plotControl.HasInteractor(eventMover))
            AddEventMover();
      }



	}
}
