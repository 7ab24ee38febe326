/*
 * Bundles the autoscale mode for each axis, a plot mode and a set of flags into one value passed
 * around by copy. Each constructor fills the members it is not given with the same defaults: X
 * autoscale Disable, Y autoscale FitXY, flags None and plot mode Points.
 */
#region Using directives

using System;
using GaltaVan.UI.Plots;

#endregion

namespace GaltaVan.LabAssistant.UI.Plots {

	/// <summary>
	/// The parameterless new PlotterState() skips these defaults and leaves every member at its
	/// zero value.
	/// </summary>
	public struct PlotterState {
	
		public StandardAutoscale XAutoscale;
		public StandardAutoscale YAutoscale;
		public StandardPlotMode PlotMode;
		public PlotterStateFlags Flags;
		
		public PlotterState (StandardAutoscale xAutoscale, StandardAutoscale yAutoscale) {
			XAutoscale = xAutoscale;
			YAutoscale = yAutoscale;
			Flags = PlotterStateFlags.None;
			PlotMode = StandardPlotMode.Points;
		}
		
		/// <summary>
		/// The overloads without autoscale arguments always combine a fixed X autoscale of Disable
		/// with a Y autoscale of FitXY.
		/// </summary>
		public PlotterState (PlotterStateFlags flags) {
			XAutoscale = StandardAutoscale.Disable;
			YAutoscale = StandardAutoscale.FitXY;
			Flags = flags;
			PlotMode = StandardPlotMode.Points;
		}
		
		public PlotterState(StandardPlotMode plotMode) {
			XAutoscale = StandardAutoscale.Disable;
			YAutoscale = StandardAutoscale.FitXY;
			Flags = PlotterStateFlags.None;
			PlotMode = plotMode;
		}
		
		public PlotterState (PlotterStateFlags flags, StandardPlotMode plotMode) {
			XAutoscale = StandardAutoscale.Disable;
			YAutoscale = StandardAutoscale.FitXY;
			Flags = flags;
			PlotMode = plotMode;
		}

		public PlotterState (StandardAutoscale xAutoscale, StandardAutoscale yAutoscale, PlotterStateFlags flags) {		
			XAutoscale = xAutoscale;
			YAutoscale = yAutoscale;
			Flags = flags;
			PlotMode = StandardPlotMode.Points;			
		}
		
		public PlotterState (StandardAutoscale xAutoscale, StandardAutoscale yAutoscale, StandardPlotMode plotMode) {
			XAutoscale = xAutoscale;
			YAutoscale = yAutoscale;
			Flags = PlotterStateFlags.None;
			PlotMode = plotMode;			
		}
		
		
		public PlotterState (StandardAutoscale xAutoscale, StandardAutoscale yAutoscale, PlotterStateFlags flags, StandardPlotMode plotMode) {
			XAutoscale = xAutoscale;
			YAutoscale = yAutoscale;
			Flags = flags;
			PlotMode = plotMode;		
		}
	}
}
