/*
 * Shows a compact borderless summary of one experiment controller: a bold title, an optional info
 * line and an optional live plot, with the form resized to fit whatever is visible.
 * UpdateMiniViewer rebuilds the content when the window handle is created, when the client cache
 * reports a transferred experiment, or, for wizard caches, when the wizard state changes. It
 * resets everything to defaults, lets a subclass fill in values through OnMiniViewerUpdate, and
 * then applies them in one pass. The display-state listener methods start and stop the plotter and
 * the 500 ms timer, whose ticks reach subclasses through OnTimer. A signals state, when assigned,
 * drives the plotter's sections flag and the visible range of the plot's time axis.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public class ExperimentMiniForm : System.Windows.Forms.Form, IDisplayStateListener
	{
		private GaltaVan.LabAssistant.UI.Plots.TablePlotter tablePlotter;
		
		/// <summary>
		/// Supplies the plotter's initial state, its sections flag and the time range; its
		/// StateChanged event is subscribed only while it is assigned.
		/// </summary>
		private ShowSignalsState showSignalsState;
		/// <summary>
		/// Time axis found on the last plot update, or null; UpdateTimeAxis does nothing while it
		/// is null.
		/// </summary>
		private ScalarAxis currTimeAxis;
		private System.Windows.Forms.Timer timer;
		/// <summary>
		/// Form height captured after the designer setup, used as the full height whenever the
		/// plotter is visible.
		/// </summary>
		private int orgHeight;
		/// <summary>
		/// enableTimer is the requested timer state and isShown records whether the display is
		/// shown; the timer is only enabled while both are true.
		/// </summary>
		private bool enableTimer, isShown;
		/// <summary>
		/// True inside UpdateMiniViewer; Title, InfoText and ShowPlotter then read and write the
		/// pending fields instead of the controls.
		/// </summary>
		private bool updatingMiniViewer;
		
		private bool showPlotter;
		
		/// <summary>
		/// Values collected during UpdateMiniViewer and applied in its finally block.
		/// </summary>
		private string pendingTitle;
		private string pendingInfoText;
		private bool pendingShowPlotter;

		/// <summary>
		/// The title label's offset from the form edge and the gap between stacked rows, both taken
		/// from the designer positions on the first layout.
		/// </summary>
		private Size margin;
		private int verticalGap;

		private ExperimentController controller;
		private ExperimentControllerClientCache clientCache;

		private System.ComponentModel.IContainer components;
		internal System.Windows.Forms.Label titleLabel;
		internal System.Windows.Forms.Label infoLabel;
		internal System.Windows.Forms.PictureBox pictureBox;
		internal GaltaVan.UI.Plots.PlotControl plotControl;

		public ExperimentMiniForm()
		{
			InitializeComponent();
		}
		
        public ExperimentMiniForm(ExperimentController controller)
		{
			InitializeComponent();

			// Read before any layout can shrink the form, so it holds the designer height.
			orgHeight = this.Height;
            tablePlotter = new GaltaVan.LabAssistant.UI.Plots.TablePlotter(plotControl, PlotterOptions.None, GaltaVan.LabAssistant.UI.Plots.TablePlotter.MiniExperimentState);
            tablePlotter.PlotUpdated += new EventHandler(tablePlotter_PlotUpdated);

            this.controller = controller;
            clientCache = ExperimentControllerClientManager.GetClientCache(controller);
            // Experiment transfers and, for wizard caches, wizard page changes both refresh the
            // view through UpdateMiniViewer.
            clientCache.ExperimentTransferred += new EventHandler(clientCache_ExperimentTransferred);

            if (clientCache is ExperimentWizardClientCache)
                (clientCache as ExperimentWizardClientCache).WizardStateChanged +=new EventHandler(clientCache_WizardStateChanged);
        }

        public ExperimentController Controller
        {
            get
            {
                return controller;
            }
        }

        public ExperimentControllerClientCache ClientCache
        {
            get
            {
                return clientCache;
            }
        }

        protected virtual void OnMiniViewerUpdate() { }

        protected void UpdateMiniViewer()
        {
            this.SuspendLayout();

            // From here on the setters only record pending values, so the defaults and subclass
            // values can overwrite each other without intermediate layouts or plotter start/stop
            // calls.
            updatingMiniViewer = true;

            try
            {
                // Defaults are the wizard page title for a wizard cache and otherwise empty, with
                // no info text, no plotter and no timer; OnMiniViewerUpdate may replace any of
                // them.
                if (clientCache is ExperimentWizardClientCache)
                    Title = (clientCache as ExperimentWizardClientCache).CurrentPageTitle;
                else
                    Title = "";

                InfoText = "";

                ShowPlotter = false;

                EnableTimer = false;

                OnMiniViewerUpdate();
            }
            finally
            {
                // The flag is cleared first so that the assignments below go through the real
                // setters; this runs even if the subclass throws, so the form never stays in
                // batching mode.
                updatingMiniViewer = false;

                Title = pendingTitle;
                InfoText = pendingInfoText;
                EnableTimer = enableTimer;
                ShowPlotter = pendingShowPlotter;

                PerformLayout();
                ResumeLayout(true);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            UpdateMiniViewer();
        }

        /// <summary>
        /// Unsubscribes from the cache's events so the cache no longer holds a reference to this
        /// form; a new delegate with the same method and target removes the earlier one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (clientCache != null)
                    clientCache.ExperimentTransferred -= new EventHandler(clientCache_ExperimentTransferred);

                if (clientCache is ExperimentWizardClientCache)
                    (clientCache as ExperimentWizardClientCache).WizardStateChanged -= new EventHandler(clientCache_WizardStateChanged);

                if (components != null)
                {
                    components.Dispose();
                }

            }
            base.Dispose(disposing);
        }
		
		void IDisplayStateListener.OnShow()
		{
			tablePlotter.Start();
			// Calling OnTimer at once gives subclasses a first update without waiting for the 500
			// ms interval.
			if (enableTimer)
			{
				timer.Enabled = true;
				OnTimer();
			}
			isShown = true;
		}
		
		void IDisplayStateListener.OnHide()
		{
			tablePlotter.Stop();
			timer.Enabled = false;
			isShown = false;
		}
		
		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout (levent);
			
			// Size.IsEmpty is true only when both parts are zero, so this runs on the first
			// layout: margin becomes (4,4) and verticalGap becomes 22 - (4 + 16) = 2.
			if (margin.IsEmpty)
			{
				margin = new Size(titleLabel.Left, titleLabel.Top);
				verticalGap = infoLabel.Top - titleLabel.Bottom;
			}
			
			titleLabel.Width = this.Width - 2 * margin.Width;
			ControlTrimmer.Trim(titleLabel, TrimDirection.Right);
			
			int top = titleLabel.Bottom + verticalGap;
			
			// An empty info line is hidden and takes no space. Otherwise it takes a row below the
			// title; at width 128 it gets top 22, width 120 and bottom 36, so top becomes 38.
			if (infoLabel.Text.Length > 0)
			{
				infoLabel.Top = top;
				infoLabel.Width = this.Width - 2 * margin.Width;
			    ControlTrimmer.Trim(infoLabel, TrimDirection.Right);
			
				top = infoLabel.Bottom + verticalGap;
			
				infoLabel.Visible = true;
			}
			else
				infoLabel.Visible = false;			
			
			// With the plot, the form returns to its original height and the plot fills the rest
			// less one gap. Without it, the form shrinks to the last row plus a gap, for example
			// 22 + 2 = 24 when there is no info text.
			if (showPlotter)
			{
				this.Height = orgHeight;
				
				plotControl.Top = top;
				plotControl.Height = orgHeight - verticalGap - top;
				plotControl.Visible = true;
			} 
			else
			{
				plotControl.Visible = false;
				this.Height = top + verticalGap;
			}
		}

        protected string Title
        {
            get
            {
                if (updatingMiniViewer)
                    return pendingTitle;
                else
                    return titleLabel.Text;
            }
            set
            {
                // While batching, the value only goes to pendingTitle; otherwise every change
                // relays out the trimmed title.
                if (updatingMiniViewer)
                {
                    pendingTitle = value;
                    return;
                }

                titleLabel.Text = value;

                PerformLayout();
            }
        }
		
		protected virtual string InfoText
		{
			get
			{
                if (updatingMiniViewer)
                    return pendingInfoText;
                else
                    return infoLabel.Text;
			}
			set
			{
                if (updatingMiniViewer)
                {
                    pendingInfoText = value;
                    return;
                }

                // Relays out only when the text switches between empty and non-empty, since only
                // that adds or removes a row; "" to "Running" relays out, but "Running" to "Done"
                // does not.
                if (value != infoLabel.Text)
                {
                    bool change = false;

                    if (infoLabel.Text.Length > 0)
                        change = (value == null) || (value.Length == 0);
                    else
                        change = (value != null) && (value.Length > 0);

                    infoLabel.Text = value;

                    if (change)
                        PerformLayout();
                }
			}
		}
		
		public Image Picture
		{
			get
			{
				return pictureBox.Image;
			}
			set
			{
				pictureBox.Image = value;
			}
		}
		
		protected bool EnableTimer
		{
			get
			{
				return enableTimer;
			}
			set
			{
				enableTimer = value;
                // The flag is always stored, but the timer itself is touched only while shown and
                // outside a batch; UpdateMiniViewer reapplies the flag when its batch ends.
                if (isShown && !updatingMiniViewer)
				{
					timer.Enabled = value;
					if (value)
						OnTimer();
				}
			}
		}

		protected ShowSignalsState ShowSignalsState
		{
			get
			{
				return showSignalsState;
			}
			set
			{
				if (showSignalsState != value)
				{
					// Moves the StateChanged subscription from the old state to the new one, so
					// only the assigned state drives the plot.
					if (showSignalsState != null)
						showSignalsState.StateChanged -= new EventHandler(showSignalsState_StateChanged);
					showSignalsState = value;
					if (showSignalsState != null)
						showSignalsState.StateChanged += new EventHandler(showSignalsState_StateChanged);

					// The initial state is taken from the new value only when there is one.
					if (showSignalsState != null)
						tablePlotter.InitialState = showSignalsState.State;

					UpdateTimeAxis();
				}
			}
		}
		
		protected bool ShowPlotter
		{
			get
			{
                if (updatingMiniViewer)
                    return pendingShowPlotter;
                else
				    return showPlotter;
			}
			set
			{
                if (updatingMiniViewer)
                {
                    pendingShowPlotter = value;
                    return;
                }

				// Stops the plotter before hiding it and starts it after showing it, then relays
				// out for the changed height.
				if (showPlotter != value)
				{
					if (showPlotter)
						tablePlotter.Stop();

					showPlotter = value;

					if (showPlotter)
						tablePlotter.Start();

					PerformLayout();
				}
			}
		}
		
		protected GaltaVan.LabAssistant.UI.Plots.TablePlotter MiniPlotter
		{
			get
			{
				return tablePlotter;
			}
		}
		
		protected virtual void OnTimer()
		{
		}
		
		private void UpdateTimeAxis()
		{
			// Nothing is done until a plot update has found a time axis; tablePlotter_PlotUpdated
			// calls this again once one exists. Without a signals state there is nothing to apply.
			if (currTimeAxis != null && showSignalsState != null)
			{
				AbsTime startTime = showSignalsState.StartTime;
				// A valid start time fixes the left edge and keeps the right one. Otherwise a
				// valid range length places the left edge that far before the right, so To 100
				// with length 30 gives From 70. With neither, the range is left as it is but the
				// plot still redraws.
				if (startTime.Valid)
				{
					Range r = currTimeAxis.AxisRange;
					r.From = showSignalsState.StartTime.ToDouble();

					currTimeAxis.setRange(r);
				}
				else
				{
					DoubleEx rangeLen = showSignalsState.RangeLength;
					if (rangeLen.Valid)
					{
						Range r = currTimeAxis.AxisRange;
						r.From = r.To - showSignalsState.RangeLength.Value;

						currTimeAxis.setRange(r);
					}
				}
				tablePlotter.getPlotControl().updatePlot(true);
			}
		}

        /// <summary>
        /// Returns the first scalar axis in the plot control's axis order that has time units or is
        /// an indexed base axis; returns null when there is no plotter or no such axis.
        /// </summary>
        private GaltaVan.UI.Plots.ScalarAxis ExtractTimeAxis()
        {
            if (tablePlotter != null)
            {
                foreach (Axis axis in tablePlotter.getPlotControl().getAxes())
                {
                    ScalarAxis scalarAxis = axis as ScalarAxis;

                    if (scalarAxis != null)
                    {
                        if ((scalarAxis.UnitType == AxisUnitType.Time) ||
                            ((scalarAxis.UnitType == AxisUnitType.Indexed) && (scalarAxis.AxisType == AxisType.Base)))
                        {
                            return scalarAxis;
                        }
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// The label positions set here are what OnLayout reads as margin and gap, and the 500 ms
        /// timer set here is what drives OnTimer.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.plotControl = new GaltaVan.UI.Plots.PlotControl();
            this.titleLabel = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.infoLabel = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // plotControl
            // 
            this.plotControl.BackColor = System.Drawing.Color.Black;
            this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.plotControl.BoundingRectColor = System.Drawing.SystemColors.WindowText;
            this.plotControl.DefaultAxisColor = System.Drawing.SystemColors.Window;
            this.plotControl.DrawAxisTexts = false;
            this.plotControl.DrawTickTexts = false;
            this.plotControl.Location = new System.Drawing.Point(3, 40);
            this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MajorTickColor = System.Drawing.SystemColors.Window;
            this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.plotControl.Name = "plotControl";
            this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Regular;
            this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.plotControl.Size = new System.Drawing.Size(122, 54);
            this.plotControl.TabIndex = 3;
            this.plotControl.TickTextColor = System.Drawing.Color.White;
            this.plotControl.Visible = false;
            this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Diagonal;
            this.plotControl.ZoomRectColor = System.Drawing.Color.White;
            // 
            // titleLabel
            // 
            this.titleLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titleLabel.Location = new System.Drawing.Point(4, 4);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(124, 16);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "Initializing...";
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new System.Drawing.Point(48, 50);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(32, 32);
            this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox.TabIndex = 2;
            this.pictureBox.TabStop = false;
            this.pictureBox.Text = "pictureBox1";
            // 
            // infoLabel
            // 
            this.infoLabel.Location = new System.Drawing.Point(4, 22);
            this.infoLabel.Name = "infoLabel";
            this.infoLabel.Size = new System.Drawing.Size(122, 14);
            this.infoLabel.TabIndex = 1;
            // 
            // timer
            // 
            this.timer.Interval = 500;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // ExperimentMiniForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(4, 11);
            this.ClientSize = new System.Drawing.Size(128, 96);
            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.plotControl);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.pictureBox);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ExperimentMiniForm";
            this.Text = "ExperimentMiniViewerForm";
            this.ResumeLayout(false);

        }


        /// <summary>
        /// Copies the ShowSections flag from the shared state into the plotter and reapplies the
        /// time range.
        /// </summary>
        private void showSignalsState_StateChanged(object sender, EventArgs e)
        {
            tablePlotter.ShowSections = ((showSignalsState.State.Flags & PlotterStateFlags.ShowSections) != 0);

            UpdateTimeAxis();
        }
        
        private void tablePlotter_PlotUpdated(object sender, EventArgs e)
        {
            ScalarAxis axis = ExtractTimeAxis();
            // Reapplies the time range only when the found axis is a different object, so updates
            // that keep the same axis do not reset its range.
            if (axis != currTimeAxis)
            {
                currTimeAxis = axis;
                UpdateTimeAxis();
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            OnTimer();
        }

        private void clientCache_ExperimentTransferred(object sender, EventArgs e)
        {
            UpdateMiniViewer();
        }

        private void clientCache_WizardStateChanged(object source, EventArgs e)
        {
            UpdateMiniViewer();
        }
    }
	
	
}
