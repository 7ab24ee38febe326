/*
 * Runs an interactive peak analysis on a single XY curve and shows the result in a topmost tool
 * form beside the plot. On entry it uses the current selection if it is exactly one usable curve.
 * Otherwise it installs a PlotPartSelector whose callbacks go back through AddCurves until one
 * curve is picked. A PeakInteractor then becomes the container's only interactor and reports
 * through the nested Listener, which updates the form's labels and RTF report. Focus on the
 * hosting control drives the form: gaining focus shows it, losing focus leaves the mode, and
 * leaving the mode closes the form and drops the curve and interactor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.WinInterop;


namespace GaltaVan.LabAssistant.UI.Plots {

	public class InteractivePeakMode : IUIMode {
		#region static members

		/// <summary>
		/// Handed to the RTF builder as its limit on reported peaks.
		/// </summary>
		private const int MaxNumPeaks = 5;
		/// <summary>
		/// Tab stop passed to BuildPeakReportRTF so the report's values line up in a column.
		/// </summary>
		private const int RTFTabCoord = 1300;	//twips (1/20 pt)

		#endregion
		#region instance members

		private IPlotContainer plotContainer;
		private PeakInteractor peakInteractor;
		private XYCurve xyCurve;
		private PeakRTFBuilder rtfBuilder;

		private Control control;
		private InteractivePeakForm form;
		/// <summary>
		/// Set once the form has been positioned and shown, so later focus events don't move it
		/// again; cleared on leaving the mode so the next form is placed afresh.
		/// </summary>
		private bool peakFormShown;

		#endregion
		#region construction

		public InteractivePeakMode(IPlotContainer plotContainer, Control control) {
			this.plotContainer = plotContainer;
			this.control = control;
		}

		#endregion
		#region ToolForm stuff
		/// <summary>
		/// Docks the form to the left of the plot area with the form's right edge on the area's
		/// left edge. It is made topmost and shown without activation.
		/// </summary>
		private void ShowPeakForm() {
			if(!peakFormShown && form != null) {
				RectangleF r = plotContainer.getPlot().PlotPartArea;
				// Example: plot area left 120, top 40, form width 200 gives client point (-80,
				// 40), which is then converted to screen coordinates.
				Point loc = new Point((int) r.Left - form.Width, (int) r.Top);
				loc = control.PointToScreen(loc);

				form.StartPosition = FormStartPosition.Manual;
				form.Location = loc;

				IntPtr hwndToolWindow = form.Handle;
				// NOACTIVATE, NOMOVE and NOSIZE only change the z-order. Showing without
				// activation keeps focus on the control, whose LostFocus handler would otherwise
				// leave the mode.
				User.SetWindowPos(hwndToolWindow, User.HWND_TOPMOST, 0, 0, 0, 0, User.SWP_NOACTIVATE | User.SWP_NOMOVE | User.SWP_NOSIZE);
				User.ShowWindow(form.Handle, User.SW_SHOWNOACTIVATE);
				form.Update();
				
				peakFormShown = true;
			}
		}

		private void HidePeakForm() {
			if(peakFormShown) {
				User.ShowWindow(form.Handle, User.SW_HIDE);
				peakFormShown = false;
			}
		}
		#endregion

		private void InitToolForm() {
			form = new InteractivePeakForm();
		}
						
		/// <summary>
		/// Builds the report builder and interactor for the chosen curve; needs xyCurve to be set,
		/// and the interactor gets that curve's scalers and data array.
		/// </summary>
		private void InitPeakInteractor() {
			ScalarAxis xAxis = xyCurve.getXAxis();
			ScalarAxis yAxis = xyCurve.getYAxis();
			rtfBuilder = new PeakRTFBuilder(xyCurve);
			rtfBuilder.MaxNumPeaks = MaxNumPeaks;
			
			// Removes whatever interactor was active, such as the curve selector, before the peak
			// interactor is built.
			plotContainer.SetInteractors(null);
			peakInteractor = new PeakInteractor(plotContainer, xyCurve.XAxisScaler, xyCurve.YAxisScaler, 
				xyCurve.getPlotDataArray(), new Listener(this));
			plotContainer.SetInteractors(new IPlotInteractor[] {peakInteractor});
		}

		protected IPlotContainer PlotContainer {
			get { return plotContainer; }
		}
		private void StartAnalysingPeak() {
			InitPeakInteractor();

			form.msgLabel.Text = "Use mouse to mark peak range";
			form.plotLabel.Text = xyCurve.getName();
			form.peakDataLabel.Visible = true;
			ShowPeakForm();
		}

		private bool CanUseCurve(PlotPart plotPart) {
			//can't analyse the analysis..
			if(plotPart == xyCurve)
				return false;

			if(plotPart is XYCurve && ((XYCurve) plotPart).getPlotDataArray() != null) {
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Succeeds only for exactly one usable part, which becomes xyCurve. Example: [curveA,
		/// curveB] stores A, then meets B with xyCurve set, clears it and returns false. An empty
		/// array returns whether xyCurve was already set.
		/// </summary>
		private bool AddCurves(PlotPart[] plotParts) {
			if(plotParts == null)
				return false;

			for(int i = 0; i < plotParts.Length; i++) {
				if(xyCurve != null)	{ //more than one curve -> select curve
					xyCurve = null;
					return false;
				}
				else {
					PlotPart plotPart = plotParts[i];
					if(xyCurve == null) {
						if(CanUseCurve(plotPart)) 
							xyCurve = (XYCurve) plotPart;
						else
							// not a valid curve
							return false;
					}
					else //more than one curve -> select curve
						return false;
				}
			}

			if(xyCurve != null)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Each selection comes back through selector_PlotPartsSelected, which either starts the
		/// analysis or calls this again to install a fresh selector.
		/// </summary>
		private void SelectCurve() {
			form.msgLabel.Text = "Select curve to analyse";
			form.peakDataLabel.Visible = false;

			PlotPartSelector selector = new PlotPartSelector(plotContainer);
			selector.PlotPartsSelected += new PlotPartsEventHandler(selector_PlotPartsSelected);
			selector.PlotPartsHovered += new PlotPartsEventHandler(selector_PlotPartsHovered);
			plotContainer.SetInteractors(new IPlotInteractor[] {selector});
			
			ShowPeakForm();
		}

		#region update peak data methods

		/// <summary>
		/// Called from Listener.RangeChanged; renders the interactor's latest analysis into the
		/// form's report label.
		/// </summary>
		private void UpdatePeakData() {
			PeakAnalysis result = peakInteractor.GetLastAnalysis();
			string rtf = rtfBuilder.BuildPeakReportRTF(result, RTFTabCoord);
			form.peakDataLabel.RTF = rtf;
		}
		#endregion

		#region event handling

		#region IUIMode Members

		/// <summary>
		/// The form is created here on every entry because onLeaveMode closes it and sets it to
		/// null.
		/// </summary>
		public void onEnterMode(IUIMode previousMode) {
			// Deselect all curves when this mode is re-entered
			if(previousMode == this)
				plotContainer.setSelectedPlotParts(null);

			plotContainer.PlotInteractorManager.EradicatePosterityCurve();
			InitToolForm();
			control.Focus();
			control.GotFocus += new EventHandler(control_GotFocus);
			control.LostFocus += new EventHandler(control_LostFocus);

			PlotPart[] selectedPlotParts = plotContainer.getSelectedPlotParts();
			if(selectedPlotParts != null && AddCurves(selectedPlotParts))
				StartAnalysingPeak();
			else
				SelectCurve();
		}

		public bool canChangeMode() {
				return true;
		}

		/// <summary>
		/// Removing a newly built delegate works because delegates compare equal when they have the
		/// same target and method.
		/// </summary>
		public void onLeaveMode(IUIMode newMode) {
			control.GotFocus -= new EventHandler(control_GotFocus);
			control.LostFocus -= new EventHandler(control_LostFocus);

			if(plotContainer != null) {
				plotContainer.SetInteractors(null);
			}

			// Reset before the form is closed so the next entry's ShowPeakForm positions the new
			// form.
			peakFormShown = false;
			form.Close();
			form = null;
			xyCurve = null;

			if(peakInteractor != null) {
				peakInteractor.Stop();
				peakInteractor = null;
			}
		}

		private void control_GotFocus(object sender, System.EventArgs e) {
			ShowPeakForm();
		}

		private void control_LostFocus(object sender, System.EventArgs e) {
			// Losing focus ends the mode, which in turn runs onLeaveMode.
			plotContainer.leaveMode();
		}

		#endregion

		#endregion
		#region selector events

		// Events from plot part selector to be used when selecting curve for peak analysis
		void selector_PlotPartsSelected(object source, PlotPartsEventArgs e) {
			if(AddCurves(e.PlotParts))
				StartAnalysingPeak();
			else
				SelectCurve();
		}

		/// <summary>
		/// Shows the name of the hovered curve only when exactly one usable curve is under the
		/// pointer.
		/// </summary>
		void selector_PlotPartsHovered(object source, PlotPartsEventArgs e) {
			XYCurve curveToShow = null;
			if(e.PlotParts.Length == 1 && CanUseCurve(e.PlotParts[0]))
				curveToShow = (XYCurve) e.PlotParts[0];

			if(curveToShow != null)
				form.plotLabel.Text = curveToShow.getName();
			else
				form.plotLabel.Text = "<No plot>";
		}

		#endregion

		#region PeakAnalysisListener
		// This is the PeakAnalysisListener that receives result events from
		// peakInteractor
		private sealed class Listener : IPeakAnalysisListener {
			/// <summary>
			/// Mode whose form the callbacks update; AnalysisDone checks for a null form, so it
			/// runs safely after the mode has been left.
			/// </summary>
			private InteractivePeakMode owner;

			internal Listener(InteractivePeakMode owner) {
				this.owner = owner;
			}

			#region ITablePeak_resultListener Members

			/// <summary>
			/// Clears the previous report while a new range is being marked.
			/// </summary>
			public void AnalysisStarted(double origin) {
				owner.form.msgLabel.Text = "Analysing...";
				owner.form.peakDataLabel.RTF = "";
			}

			public void RangeChanged(Range range) {
				owner.UpdatePeakData();
			}

			public void AnalysisInvalid() {
		
				owner.form.peakDataLabel.RTF = "";
			}

			public void AnalysisDone(Range range) {
				if(owner.form != null)
					owner.form.msgLabel.Text = "Peak analysis done, mark range of new peak";
			}

			public void AnalysisCancelled() {
				owner.form.peakDataLabel.RTF = "";
			}

			#endregion
		}
		#endregion
	}
}
