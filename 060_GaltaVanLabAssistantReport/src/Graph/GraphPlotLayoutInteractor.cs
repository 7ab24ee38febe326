/*
 * Wraps one plot of a graph view element as a selectable, removable, reorderable interactor,
 * identified by its plot id and whether it stands for that plot's baseline. Hit testing maps the
 * mouse point into the element's pixel space and asks the plot part how far away it is. Drawing
 * renders a selection bitmap of the part in white when selected or in an inverted gray when
 * highlighted. Remove and ZMove act through the graph element and its manipulator and then rebuild
 * the graph. Explicit dependencies live in the plot's data set under "explicitDependencies" and
 * are cached until one is added. Once the plot part is disposed, hit testing and drawing stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph {
  internal class GraphPlotLayoutInteractor : GraphSubElementLayoutInteractor,
		IRemovableInteractor, IZMovableInteractor {
		/// <summary>
		/// Largest distance reported by the plot part, in the offset-adjusted coordinates Contains
		/// builds, that still counts as a hit.
		/// </summary>
		private const int MAX_HIT_DISTANCE = 3;
		private PlotPart plotPart;
		private PlotPartSelection plotPartSelection;
		private string plotId;
		private bool isBaseline;
		/// <summary>
		/// Starts true so the first selection or highlight drawing builds the selection bitmap.
		/// </summary>
		bool selectionInvalid = true;

		internal GraphPlotLayoutInteractor(GraphViewElement graphViewElement, PlotPart plotPart,
			string plotId, bool isBaseline) : base(graphViewElement) {
			this.plotPart = plotPart;
			this.isBaseline = isBaseline;
			// Lets plotPart_Disposed clear the reference, which Contains and drawBorder check
			// before using the part.
			plotPart.Disposed += new System.EventHandler(this.plotPart_Disposed);
			this.plotId = plotId;
			this.plotPartSelection = new PlotPartSelection(graphViewElement.Plot);
			ReportPlotData data = (ReportPlotData) plotPart.getCustomData();
			// The plot part's custom data must be a ReportPlotData, or this cast throws.
			SetViewStateHandler(new InteractorGroupViewStateHandler(data.ViewStateGroup), true);
		}
        
		/// <summary>
		/// Equal means the same graph element instance, an equal plot id and the same baseline
		/// flag, so a plot and its baseline get distinct interactors.
		/// </summary>
		public override bool Equals(object other) {
			if (other is GraphPlotLayoutInteractor) {
				GraphPlotLayoutInteractor oo = (GraphPlotLayoutInteractor)other;
				if (graphViewElement != oo.graphViewElement) {
					return false;
				}
				if (!plotId.Equals(oo.plotId)) {
					return false;
				}
				if (isBaseline != oo.isBaseline) {
					return false;
				}
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Uses only the plot id, which equal instances share; a plot and its baseline therefore
		/// share a hash code.
		/// </summary>
		public override int GetHashCode() {
			return plotId.GetHashCode();
		}

		internal PlotPart PlotPart {
			get {
				return plotPart;
			}
		}

		public Region getInvalidationRegion(TransformXY transform) {
			return null;
		}

		private string[] explicitDependencies = null;

		/**
		 * Check for customized mouse hit detection.
		 */
        public override bool Contains(double x, double y, bool grabbablesOnly)
        {
            //In the old days we implemented a mouse hit test here, but not any longer.
            //Let the plot parts themselves implement mouse hit detection (this will
            //make points sizes and line widths easier to manage).

            //Don't grab canvases
            if (grabbablesOnly)
                return false;

            // Maps the point through the parent transform to whole pixels, then subtracts the box
            // offset. If the transform gives (121, 40) and the offset is (100, 30), the part is
            // asked about (21, 10).
            Point offset = graphViewElement.getBoxOffset();
			TransformXY transform = getParentContainer().getTransform();
			Point untransformedPos =
				new Point( DoubleUtilities.Round(transform.TransformX(x)),
				DoubleUtilities.Round(transform.TransformY(y)));
			untransformedPos.X -= offset.X;
			untransformedPos.Y -= offset.Y;

            if (plotPart == null)
                return false;
            float dist = plotPart.distanceFromPoint(untransformedPos);
            // A distance of exactly 3 still counts as a hit.
            return dist <= MAX_HIT_DISTANCE;
        }

        public override bool intersects(RectangleD boundingRect, bool contains) {
            return false;
        }

        /// <summary>
        /// These handlers do nothing, so the plot cannot be dragged or planted through this
        /// interactor.
        /// </summary>
        public override void grab(double x, double y) {}
		public override void release() {}
		public override void drag(double dx, double dy, System.Windows.Forms.Keys modifiers) { }
		public override void plant(double x, double y, bool grab) { }
		public override Cursor chooseCursor(double x, double y) { return null; }

		/// <summary>
		/// Pure plot parts don't have anything to draw themselves, so we
		/// load the size into a plot part selection and draw it's bitmap.
		/// </summary>
        protected override void drawBorder(HybridGraphics g, RectangleD paintRect)
        {
			if (plotPart != null) {
				// Puts the graphics into the element's pixel transform before the bitmap is drawn.
				graphViewElement.setPixelTransform(g);
				Color circleColor = Color.Transparent;
				// Selection outranks highlight. If neither applies, the color stays transparent
				// and nothing is drawn.
				if ( ShouldDrawSelection ) {
					circleColor = Color.White;
				} else if ( ShouldDrawHighlight ) {
					// Bitwise NOT inverts DarkGray (169,169,169) to (86,86,86) but also clears
					// alpha, so the OR forces alpha back to 255.
					circleColor = Color.FromArgb(~Color.DarkGray.ToArgb() | unchecked((int)0xFF000000));
				}
				if (circleColor != Color.Transparent) {
					if (selectionInvalid) {
						plotPartSelection.createSelectionBitmap(
							new PlotPart[] {plotPart});
					}
					plotPartSelection.drawSelectionBitmap(g, circleColor);
				}
			}
		}

		private void graph_plotChanged(object source, System.EventArgs e) {
			selectionInvalid = true;
		}

		private void plotPart_Disposed(object source, System.EventArgs e) {
			plotPart = null;
		}

		public override void Dispose() {
			base.Dispose();
			graphViewElement.removeOnPlotChanged(
				new EventHandler(graph_plotChanged));
		}

		/// <summary>
		/// The plot's extent is not known here, so no zoom rectangle is offered.
		/// </summary>
		public override RectangleDEx getZoomRectangle() {
			//Unaware of the actual limit
			return RectangleDEx.Undefined;
		}

		public string PlotId {
			get {
				return plotId;
			}
		}

		public bool IsBaseline {
			get {
				return isBaseline;
			}
		}

		public override string[] getDependencies() {
			if (explicitDependencies == null) {
				explicitDependencies = EmptyStringArray;
				ReportPlotData data = (ReportPlotData) plotPart.getCustomData();
				DataSet set = data.getPlotData();
				if (set != null) {
					StringVectorValue vv = set.getValueWeak(
						"explicitDependencies")
						as StringVectorValue;
					if (vv != null) {
						explicitDependencies = new string[vv.Count];
						for (int i = 0; i < vv.Count; i++) {
							string s = vv[i];
							if ( s.StartsWith("@parent") ) {
								s = graphViewElement.GraphName.Name + s.Substring("@parent".Length);
							}
							explicitDependencies[i] = s;
						}
					}
				}
			}
			return explicitDependencies;
		}

		/// <summary>
		/// Add an explicit dependency from within the report package.
		/// </summary>
		internal void AddExplicitDependency(
			HandledName handledName, string keySubInteractor) {
			// Clears the cache so the next getDependencies call rereads the data set.
			explicitDependencies = null;
			string name;
			// With a key the name gets a dot suffix: handled name "G1" and key "x" give "G1.x".
			if (keySubInteractor != null) {
				name = handledName.Name + '.' + keySubInteractor;
			} else {
				name = handledName.Name;
			}
			ReportPlotData data = (ReportPlotData) plotPart.getCustomData();
			DataSet set = data.getPlotData();
			if (set != null) {
				StringVectorValue vv = set.getValueWeak(
					"explicitDependencies")
					as StringVectorValue;
				if (vv == null) {
					vv = new StringVectorValue();
					set.addValue(vv,
						"explicitDependencies");
				}
				// Duplicate names are not added twice.
				if (vv.Contains(name)) {
					return;
				}
				vv.Add(name);
			}
		}

		public bool CanBeRemoved(bool trying) {
			return true;
		}

		public bool Remove() {
			GraphViewElement ge = this.getGraphViewElement();
			// A baseline interactor only hides the baseline through "baseline.show", keeping the
			// plot. Either branch leaves the graph rebuilt or the plot removed.
			if (IsBaseline) {
				GraphManipulator manipulator = ge.getGraphManipulator();
				DataSet data = manipulator.getPlotData(plotId);
				data.setBoolean("baseline.show",
					false);
				ge.buildGraph();
			} else {
				ge.RemovePlot(plotId);
			}
			return true;
		}

		public void ZMove(ZDestination zDestination) {
			GraphManipulator manipulator = graphViewElement.getGraphManipulator();
			GraphManipulator.AddDestination addDesination;
			// Back maps to Back and every other destination to Front; the plot is re-added there
			// and the graph rebuilt.
			if (zDestination == ZDestination.Back) {
				addDesination = GraphManipulator.AddDestination.Back;
			} else {
				addDesination = GraphManipulator.AddDestination.Front;
			}
			manipulator.ReAddPlot(plotId, addDesination);
			graphViewElement.buildGraph();
		}
	}
}
