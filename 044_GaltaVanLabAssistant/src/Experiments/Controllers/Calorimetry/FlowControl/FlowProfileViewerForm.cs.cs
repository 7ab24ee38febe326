/*
 * Displays a flow profile held in a RootedValue as a read-only grid beside a plot of RH in percent
 * against time in seconds. Content is built only while the form is visible. OnShow subscribes to
 * the value's change event and draws once, each change redraws, and OnHide unsubscribes. The shown
 * flag keeps subscription and removal paired, so a repeated OnShow or OnHide does nothing.
 */
using System;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	/// <summary> The form of the display of the evoluation of the RH.
	///
	///	</summary>
	///
	public class FlowProfileViewerForm: Form, IDisplayStateListener
	{
		#region Fields
		private GaltaVan.UI.Plots.PlotControl profilePlot;
		private GaltaVan.UI.GridControl profileGrid;
		private System.Windows.Forms.Label plotLabel;
		/// <summary> Required designer variable. 
		///	</summary>
		///
		private System.ComponentModel.Container components = null;

		private bool shown = false;
		private RootedValue rv;
		private bool isReadonly;
		private GaltaVan.LabAssistant.UI.AcceptEventHandler checkoutHandler;

		#endregion // Fields

		#region Constructors

		public FlowProfileViewerForm(RootedValue rv, bool isReadonly, GaltaVan.LabAssistant.UI.AcceptEventHandler checkoutHandler)
		{
			InitializeComponent();

			this.rv = rv;
			this.isReadonly = isReadonly;
			this.checkoutHandler = checkoutHandler;
		}

		#endregion // Constructors

		#region Methods

		/// <summary>Command handler; just updates the contents of the grid of values.
		///	</summary>
		///
		private void UpdateRHProfile()
		{
			// The grid and the plot are rebuilt from the current value on every call, and the plot
			// curve reads the same matrix the grid shows.
			FlowProfile profile = new FlowProfile(rv.Value);
			FlowProfileMatrix matrix = new FlowProfileMatrix(profile);
			matrix.ReadOnly = true;
			profileGrid.setMatrix(matrix);

			GaltaVan.UI.Plots.ScalarAxis xAxis = profilePlot.getDefaultXAxis();
			GaltaVan.UI.Plots.ScalarAxis yAxis = profilePlot.getDefaultYAxis();

			FontDescr fontDescr1 = new FontDescr(this.Font);
			xAxis.axisTextFont = fontDescr1;
			xAxis.tickFont = fontDescr1;
			xAxis.setTypeNUnit("Time", "s", 8);
			xAxis.UnitType = GaltaVan.UI.Plots.AxisUnitType.Linear;						
			xAxis.setStandardAutoscale(GaltaVan.UI.Plots.StandardAutoscale.Auto);

			yAxis.axisTextFont = fontDescr1;
			yAxis.tickFont = fontDescr1;
			yAxis.setTypeNUnit("RH", "%", 8);
			// Earlier curves are removed first, so each update leaves only the one new curve.
			profilePlot.removeAllPlotParts();
			FlowProfilePlotDataArray array = new FlowProfilePlotDataArray(matrix);
			GaltaVan.UI.Plots.XYCurve curve = new GaltaVan.UI.Plots.XYCurve(xAxis,yAxis,array);
			profilePlot.addPlotPart(curve);

			// Trimming may change the grid's width, so the plot and its label are moved by that
			// change and the plot shrinks by it, keeping them beside the grid. For example, a grid
			// going from 416 to 436 wide moves both right by 20 and makes the plot 20 narrower.
			int w = this.profileGrid.Width;

			this.profileGrid.trimColumnHeaders();
			this.profileGrid.trim();

			int dw = this.profileGrid.Width - w;
			this.profilePlot.Width -= dw;
			this.profilePlot.Left += dw;
			this.plotLabel.Left += dw;
		}

		/// <summary>Value change event handler.
		///	</summary>
		///
		private void rhProfile_ValueChanged(object source, ValueChangedEventArgs e)
		{
			UpdateRHProfile();
		}

		/// <summary> Clean up any resources being used. 
		///	</summary>
		///
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary> Required method for Designer support - do not modify the 
		/// contents of this method with the code editor.
		///	</summary>
		///
		private void InitializeComponent() 
		{
			this.profilePlot = new GaltaVan.UI.Plots.PlotControl();
			this.profileGrid = new GridControl();
			this.plotLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// profilePlot
			// 
			this.profilePlot.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.profilePlot.BackColor = System.Drawing.Color.Black;
			this.profilePlot.BoundingRectColor = System.Drawing.Color.White;
			this.profilePlot.DrawMajorGridLines = true;
			this.profilePlot.ForeColor = System.Drawing.Color.White;
			this.profilePlot.Location = new System.Drawing.Point(438, 26);
			this.profilePlot.MajorGridLineColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(96)), ((System.Byte)(96)));
			this.profilePlot.MajorTickColor = System.Drawing.Color.White;
			this.profilePlot.MinorGridLineColor = System.Drawing.SystemColors.ControlDarkDark;
			this.profilePlot.MinorTickColor = System.Drawing.Color.White;
			this.profilePlot.Name = "profilePlot";
			this.profilePlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.ScaleToFit;
			this.profilePlot.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.profilePlot.Size = new System.Drawing.Size(380, 248);
			this.profilePlot.TabIndex = 9;
			this.profilePlot.TickTextColor = System.Drawing.Color.White;
			this.profilePlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// profileGrid
			// 
			this.profileGrid.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.profileGrid.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.profileGrid.DefaultRowHeight = 22;
			this.profileGrid.Location = new System.Drawing.Point(10, 10);
			this.profileGrid.Name = "profileGrid";
			this.profileGrid.OneClickEdit = true;
			this.profileGrid.Size = new System.Drawing.Size(416, 262);
			this.profileGrid.TabIndex = 10;
			// 
			// plotLabel
			// 
			this.plotLabel.Location = new System.Drawing.Point(434, 6);
			this.plotLabel.Name = "plotLabel";
			this.plotLabel.Size = new System.Drawing.Size(176, 14);
			this.plotLabel.TabIndex = 8;
			this.plotLabel.Text = "RH profile graph:";
			// 
			// FlowProfileViewerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(826, 284);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.profilePlot,
																		  this.profileGrid,
																		  this.plotLabel});
			this.Name = "FlowProfileViewerForm";
			this.Text = "FlowProfileViewerForm";
			this.ResumeLayout(false);

		}
		#endregion
		#endregion // Methods
		
		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow()
		{
			if (!shown)
			{
				// Registered through AddMainThread; the first show also draws the profile at once
				// instead of waiting for a change.
				rv.Value.ValueChanged.AddMainThread(new ValueChangedEventHandler(rhProfile_ValueChanged));
				shown = true;
				UpdateRHProfile();
			}
		}

		void IDisplayStateListener.OnHide()
		{
			if (shown)
			{
				rv.Value.ValueChanged.Remove(new ValueChangedEventHandler(rhProfile_ValueChanged));
				shown = false;
			}
		}
		#endregion
	}
}
