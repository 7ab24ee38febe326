/*
 * Holds two shared plot mode objects and private do-nothing versions of the plot container and
 * plot interaction manager interfaces. PlotMode allows every mode change and ignores all enter,
 * leave, restore and temporary-mode callbacks, so the two static fields differ only by identity.
 * _PlotContainer answers each query with null, false or DragDropEffects.None and ignores each
 * command. Its only state is one _PlotInteractionManager, made with the container and handed out
 * by PlotInteractorManager, which reports no posterior curve.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Report.Graph {
	/// <summary>
	/// This is the global class for holding plot modes
	/// </summary>
	public class PlotModes {
		/// <summary>
		/// Both fields hold separate objects of the same stateless class, so the zoom mode and the
		/// data reader mode can be told apart only by reference.
		/// </summary>
		public static readonly PlotMode modeZoom            = new PlotMode();
		public static readonly PlotMode modeDataReader      = new PlotMode();

		public class PlotMode : IPermanentMode {
			public void onEnterMode(IUIMode previousMode) {}
			public void onLeaveMode(IUIMode newMode) {}
			/// <summary>
			/// Returning true means a switch away from this mode is never refused.
			/// </summary>
			public bool canChangeMode() {return true;}
			public void onRestoreMode(IUIMode fromTemporaryMode) {}
			public void onEnterTemporaryMode(IUIMode temporaryMode) {}
		}		

		private class   _PlotContainer : IPlotContainer {
			public HybridGraphics   CreateGraphics() { return null; }
			public HybridGraphics   CreateMetricsGraphics() { return null; }
			public DragDropEffects DoDragDrop(Object _object) { return DragDropEffects.None; }
			public void             setCapture(bool capture){}
			public bool             getCapture(){ return false; }
			public Plot             getPlot() { return null; }
			public void             setCursorPos(int x, int y) {}
			public void             clipCursor(RectangleF rect) {}

			public void             Redraw() {}
			public void             Redraw(RectangleF area) {}

			public void             saveZoomState(int id, bool merge){}
			public void             ContinuousScroll(float xSpeed, float ySpeed) {}
			public void             invalidateAutoscale(AxisType axisType){}

			public IPlotInteractor[]    SetInteractors(IPlotInteractor[] interactors) {return null;}
			public void                 AddInteractor(IPlotInteractor interactor, bool first) {}
			public PlotPart[]       getSelectedPlotParts(){ return null; }
			public void             setSelectedPlotParts(PlotPart[] plotParts){}
			public void             enterMode(GaltaVan.UI.IUIMode mode){}
			public void             leaveMode(){}
			public GaltaVan.UI.IUIMode getCurrentMode(){ return null;}

			/// <summary>
			/// This is created once per container, so repeated reads of PlotInteractorManager
			/// return the same object.
			/// </summary>
			private readonly _PlotInteractionManager    m_plotInteractionManager = new _PlotInteractionManager();
			public IPlotInteractionManager PlotInteractorManager { get { return m_plotInteractionManager; } }

		}

		private class _PlotInteractionManager : IPlotInteractionManager {
			public void     SaveCurveForPosterity(XYCurveProducer curveProducer) {}
			public void     KeepPosterityCurve() {}
			/// <summary>
			/// This always reports no curve, which matches CreatePosteriorCurve returning null.
			/// </summary>
			public bool     HasPosteriorCurve {get {return false;}}
			public XYCurve  CreatePosteriorCurve() {return null;}
			public void     EradicatePosterityCurve() {}
		}

	}
}
