/*
 * Works out which graph commands a report editor shows and enables for a selection of layout
 * interactors, and carries those commands out. updateCommand, processCommand and getContextMenu
 * each resolve the selection to one GraphViewElement through getInteractorGraph. They then branch
 * on whether the selection is all axes, all plots, or the single graph itself. Settings are
 * written into the graph's DataSets through its GraphManipulator, and buildGraph is called
 * afterwards. The resolved graph and an axis summary are cached per selection:
 * updateCacheInteractors resets both when the selection changes, and the nested Subscriber drops
 * the summary when the graph DataSet reports a change.
 */
#region Using directives

using System;
using System.Windows.Forms;
using System.Collections;

using GaltaVan;
using GaltaVan.Collections;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

#endregion

namespace GaltaVan.LabAssistant.Report.Graph {
	/// <summary>
	/// Processes graph commands for the report editor. One instance keeps its caches across calls,
	/// so its calls should each pass the current selection.
	/// </summary>
	public class GraphCommandProcessor : GroupCommandProcessor {

		/// <summary>
		/// Maps an interactor to its ReportEditElement for selections that are not graph
		/// sub-elements.
		/// </summary>
		private ReportEditor report;
		/// <summary>
		/// Copy of the last selection, compared by reference element by element to detect a new
		/// selection.
		/// </summary>
		private LayoutObjectInteractor[] storedInteractors;
		/// <summary>
		/// Graph DataSet that subscriber is attached to. It is kept so the subscription can be
		/// removed when another graph is selected.
		/// </summary>
		private DataSet cachedGraphData;
		/// <summary>
		/// Summary of the selected axes' settings; null means it must be rebuilt on the next
		/// request.
		/// </summary>
		private AxesData cachedAxesData;
		/// <summary>
		/// Axis ids that cachedAxesData was built from, in order; reuse requires an exact match.
		/// </summary>
		private string[] cachedAxesDataIds;
		/// <summary>
		/// Graph resolved for storedInteractors. Null means not yet resolved or not resolvable, and
		/// either case is recomputed.
		/// </summary>
		private GraphViewElement cachedGraphViewElement;
		/// <summary>
		/// Listener that clears cachedAxesData when the subscribed graph DataSet changes.
		/// </summary>
		private Subscriber subscriber;

		/// <summary>
		/// The one Subscriber instance is reused for every subscribe and unSubscribe, so removal
		/// finds the same listener that was added.
		/// </summary>
		public GraphCommandProcessor(ReportEditor reportEditor) : base() {
			this.report = reportEditor;
			this.subscriber = new Subscriber(this);
		}

		/// <summary>
		/// Returns the cached graph if there is one. Otherwise every interactor must lead to the
		/// same graph: graph sub-element interactors through getGraphViewElement, legend plot
		/// interactors through their legend's graph, and any other interactor through its edit
		/// element, with a legend mapped to its graph. The first mismatch or non-graph element
		/// returns null. For example, two plots of graph A and then an axis of graph B return null
		/// at the axis. An empty selection also yields null.
		/// </summary>
		private GraphViewElement getInteractorGraph(LayoutObjectInteractor[] interactors, int nInteractors) {
			if (cachedGraphViewElement != null) {
				return cachedGraphViewElement;
			} else {
				cachedGraphViewElement = null;
				// Null marks that no graph has been seen yet, so the first interactor sets the
				// reference the others are compared against.
				GraphViewElement lastGraph = null; // !Must be null!
				for (int k = 0; k < nInteractors; ++k) {
					LayoutObjectInteractor interactor = interactors[k];
					if (interactor is GraphSubElementLayoutInteractor) {
						GraphSubElementLayoutInteractor curInteractor 
							= (GraphSubElementLayoutInteractor)interactor;
						if (lastGraph == null) {
							lastGraph = curInteractor.getGraphViewElement();
						} else if (lastGraph != curInteractor.getGraphViewElement()) {
							return null;
						}
					} else if (interactor is LegendPlotLayoutInteractor) {
						LegendPlotLayoutInteractor legendInteractor = (LegendPlotLayoutInteractor)interactor;
						LegendViewElement legendView = legendInteractor.LegendViewElement;
						GraphViewElement graphViewElement = legendView.GraphViewElement;
						if (lastGraph == null) {
							lastGraph = graphViewElement;
						} else if (lastGraph != graphViewElement) {
							return null;
						}
					} else {
						ReportEditElement editElement = report.getEditElement(interactors[k]);
						if (editElement is LegendViewElement) {
							editElement = ((LegendViewElement)editElement).GraphViewElement;
						}

						if (editElement is GraphViewElement) {
							if (lastGraph == null) {
								lastGraph = (GraphViewElement)editElement;
							} else if (lastGraph != editElement) {
								return null;
							}
						} else {
							return null;
						}
					}
				}

				// Only a completed loop reaches here, so early null returns never fill the cache
				// and are recomputed on the next call.
				cachedGraphViewElement = lastGraph;
				return lastGraph;
			}
		}

		/// <summary>
		/// Axis interactors and axis text interactors carry an axis id. Any other interactor yields
		/// null, which callers treat as "not an axis selection".
		/// </summary>
		private string GetAxisId(LayoutObjectInteractor interactor) {
			if (interactor is GraphAxisLayoutInteractor) {
				return ((GraphAxisLayoutInteractor)interactor).AxisId;
			} else if (interactor is GraphTextLayoutInteractor) {
				return ((GraphTextLayoutInteractor)interactor).AxisId;
			} else {
				return null;
			}
		}

		/// <summary>
		/// Compares element by element with ordinal String.Equals, so order matters: {"a","b"} and
		/// {"b","a"} are unequal. A null array against a non-null one is unequal.
		/// </summary>
		private bool AreStringArraysEqual(string[] op1, string[] op2) {
			if (op1 == null && op2 != null) {
				return false;
			} else if (op2 == null && op1 != null) {
				return false;
			} else if (op1.Length != op2.Length) {
				return false;
			} else {
				for (int i = 0; i < op1.Length; i++) {
					if (!String.Equals(op1[i], op2[i])) {
						return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Summarises the listed axes. canUseTime stays true only while every axis can change its
		/// unit or has the unit "s". sameScaling turns false once any axis differs from the
		/// previous one in scaling or unit type, and scaling and unitType keep the last axis's
		/// values. For rescale, the first X (or Y) axis sets the value, and any later axis of that
		/// direction with a different value resets it to NONE. For example, X axes with ALL_X and
		/// ALL_X give ALL_X, while ALL_X and GRID_X give NONE.
		/// </summary>
		private AxesData getAxesData(GraphManipulator graphManipulator, string[] axisIds) {

			// The cached summary is reused only for the same ids in the same order.
			if (cachedAxesData != null && AreStringArraysEqual(axisIds, cachedAxesDataIds)) {
				return cachedAxesData;
			}

			// With no axis ids these defaults are returned unchanged: no X or Y axis, time usable,
			// same scaling, LINEAR, VALUE, and NONE for both rescales.
			bool canUseTime = true;
			bool hasXAxis = false;
			bool hasYAxis = false;
			StandardAutoscale rescaleX = StandardAutoscale.NONE;
			StandardAutoscale rescaleY = StandardAutoscale.NONE;
			ScalingType scaling = ScalingType.LINEAR;
			AxisUnitType unitType = AxisUnitType.VALUE;
			bool sameScaling = true;

			for (int k = 0; k < axisIds.Length; ++k) {
				string axisId = axisIds[k];
				DataSet axisData = graphManipulator.getAxisData(axisId).getAxisData();
				// The cast requires every axis type to be a ScalarAxisType; any other type throws
				// InvalidCastException.
				ScalarAxisType scalarAxis = (ScalarAxisType)graphManipulator.getAxisType(axisId);

				// Curves with no basic unit, no mass units and no lengths units cant be shown as relative
				if (!scalarAxis.canChangeUnit(graphManipulator, axisId) && (!GaltaVan.Util.StringUtilities.Equals(scalarAxis.getUnit(axisData), "s"))) {
					canUseTime = false;
				}

				ScalingType curScaling = scalarAxis.GetScaling(axisData);
				// The first axis has nothing to compare against, so only axes after it can clear
				// sameScaling.
				if (k > 0 && curScaling != scaling) {
					sameScaling = false;
				}
				scaling = curScaling;

				AxisUnitType curUnitType = scalarAxis.GetUnitType(axisData);
				if (k > 0 && curUnitType != unitType) {
					sameScaling = false;
				}
				unitType = curUnitType;

				StandardAutoscale curRescale = scalarAxis.getRescale(axisData);
				// Axes that are neither X nor Y affect neither the rescale values nor hasXAxis and
				// hasYAxis.
				if (scalarAxis.getId() == ScalarAxis.XAXIS) {
					if (hasXAxis) {
						if (curRescale != rescaleX) {
							rescaleX = StandardAutoscale.NONE;
						}
					} else {
						rescaleX = curRescale;
					}

					hasXAxis = true;
				} else if (scalarAxis.getId() == ScalarAxis.YAXIS) {
					if (hasYAxis) {
						if (curRescale != rescaleY) {
							rescaleY = StandardAutoscale.NONE;
						}
					} else {
						rescaleY = curRescale;
					}

					hasYAxis = true;
				}
			}

			cachedAxesData = new AxesData(hasXAxis, hasYAxis, canUseTime, sameScaling, scaling, unitType, rescaleX, rescaleY);
			// The ids are cloned so that later changes to the caller's array cannot alter the
			// cache key.
			cachedAxesDataIds = (string[])axisIds.Clone();

			return cachedAxesData;
		}

		/// <summary>
		/// Returns any cached summary without comparing ids. It relies on updateCacheInteractors
		/// having cleared the cache when the selection changed. One interactor without an axis id
		/// makes the result null, and callers then leave the command unchanged.
		/// </summary>
		private AxesData getAxesData(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors) {

			if (cachedAxesData != null) {
				return cachedAxesData;
			} else {
				// Get the ids of all the axes
				string[] axisIds = new string[nInteractors];
				for (int i = 0; i < nInteractors; i++) {
					string axisId = GetAxisId(interactors[i]);
					if (axisId == null) {
						return null;
					} else {
						axisIds[i] = axisId;
					}
				}

				return getAxesData(graphManipulator, axisIds);
			}
		}

		/// <summary>
		/// Null when the interactor carries no axis id; otherwise the axis type cast to
		/// ScalarAxisType.
		/// </summary>
		private ScalarAxisType getAxisType(GraphManipulator graphManipulator, LayoutObjectInteractor interactor) {
			string axisId = GetAxisId(interactor);
			if (axisId != null) {
				return (ScalarAxisType)graphManipulator.getAxisType(axisId);
			} else {
				return null;
			}
		}

		/// <summary>
		/// Plot id for a plot on the graph or for a legend entry; null for anything else.
		/// </summary>
		private string GetPlotId(LayoutObjectInteractor interactor) {
			if (interactor is GraphPlotLayoutInteractor) {
				return ((GraphPlotLayoutInteractor)interactor).PlotId;
			} else if (interactor is LegendPlotLayoutInteractor) {
				return ((LegendPlotLayoutInteractor)interactor).PlotId;
			} else {
				return null;
			}
		}

		/// <summary>
		/// Only graph plot interactors can report a baseline, so legend entries always count as
		/// non-baseline.
		/// </summary>
		private bool IsBaseline(LayoutObjectInteractor interactor) {
			if (interactor is GraphPlotLayoutInteractor) {
				GraphPlotLayoutInteractor graphInteractor = (GraphPlotLayoutInteractor)interactor;
				return graphInteractor.IsBaseline;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Drops only the axis summary, so the next request rereads the axis settings while the
		/// resolved graph and the stored selection stay.
		/// </summary>
		private void clearCachedData() {
			this.cachedAxesData = null;
		}

		/// <summary>
		/// Moves the subscription from the old graph DataSet to the new one. Passing the same
		/// reference does nothing, so repeated updates do not subscribe twice. Passing null only
		/// unsubscribes. The old listener is removed before the field is overwritten, because
		/// afterwards the reference to it would be lost.
		/// </summary>
		private void setCachedGraphData(DataSet graphData) {
			if (graphData != cachedGraphData) {
				clearCachedData();

				if (cachedGraphData != null) {
					cachedGraphData.unSubscribe(subscriber);
				}

				cachedGraphData = graphData;

				if (cachedGraphData != null) {
					cachedGraphData.subscribe(subscriber);
				}
			}
		}

		/// <summary>
		/// Keeps the caches only when the selection has the same length and the same interactor
		/// references in the same order. Otherwise the selection is copied, and the subscription,
		/// axis summary and resolved graph are all dropped. Calling again with an unchanged
		/// selection therefore costs one reference comparison per interactor.
		/// </summary>
		private void updateCacheInteractors(LayoutObjectInteractor[] interactors, int nInteractors) {
			bool hasCashedInteractors = true;
			if ((this.storedInteractors != null) && (this.storedInteractors.Length == nInteractors)) {
				for (int i = 0; i < nInteractors; ++i) {
					if (this.storedInteractors[i] != interactors[i]) {
						hasCashedInteractors = false;
						break;
					}
				}
			} else {
				hasCashedInteractors = false;
			}

			if (!hasCashedInteractors) {
				// A copy is stored instead of the caller's array, so a caller that refills its
				// array in place is still detected as a new selection.
				this.storedInteractors = new LayoutObjectInteractor[nInteractors];
				for (int i = 0; i < nInteractors; ++i) {
					this.storedInteractors[i] = interactors[i];
				}

				this.setCachedGraphData(null);
				cachedAxesData = null;
				cachedGraphViewElement = null;
			}
		}

		/// <summary>
		/// Maps the two baseline commands and the section-colour command to boolean keys in a
		/// plot's DataSet. Every other command yields null, which the get and set helpers treat as
		/// "not an appearance command".
		/// </summary>
		private string GetAppearancePropertyKey(UICommand cmd) {
			string appearanceProperty = null;

			if (cmd == LabAssistantCommand.SUBTRACT_BASELINE) {
				appearanceProperty = "baseline.subtract";
			}
			if (cmd == LabAssistantCommand.SHOW_BASELINE) {
				appearanceProperty = "baseline.show";
			}
			if (cmd == LabAssistantCommand.SHOW_SECTIONS) {
				appearanceProperty = "appearance.useSectionColors";
			}

			return appearanceProperty;
		}

		/// <summary>
		/// A missing key counts as Unchecked. A command without a key gives Indeterminate.
		/// </summary>
		private CheckState GetAppearanceCheckState(GraphManipulator graphManipulator, string plotId, UICommand cmd) {
			string appearanceProperty = GetAppearancePropertyKey(cmd);
			if (appearanceProperty == null) {
				return CheckState.Indeterminate;
			}

			DataSet plotData = graphManipulator.getPlotData(plotId);
			if (!plotData.exists(appearanceProperty)) {
				return CheckState.Unchecked;
			} else {
				bool value = plotData.getRawBoolean(appearanceProperty);
				if (value == false) {
					return CheckState.Unchecked;
				} else {
					return CheckState.Checked;
				}
			}
		}

		/// <summary>
		/// A plot or legend entry reports its own plot. A graph or legend as a whole reports all
		/// plots: Checked if all are on, Unchecked if all are off, Indeterminate if mixed or if
		/// there are no plots. For example, three plots with true, true and a missing key give
		/// Indeterminate.
		/// </summary>
		private CheckState GetAppearanceCheckState(GraphManipulator graphManipulator, LayoutObjectInteractor interactor, UICommand cmd) {
			if (interactor is GraphPlotLayoutInteractor) {
				GraphPlotLayoutInteractor plotInteractor = (GraphPlotLayoutInteractor)interactor;
				string plotId = plotInteractor.PlotId;
				return GetAppearanceCheckState(graphManipulator, plotId, cmd);
			} else if (interactor is LegendPlotLayoutInteractor) {
				LegendPlotLayoutInteractor plotInteractor = (LegendPlotLayoutInteractor)interactor;
				string plotId = plotInteractor.PlotId;
				return GetAppearanceCheckState(graphManipulator, plotId, cmd);
			} else {
				ReportEditElement editElement = report.getEditElement(interactor);
				if (editElement is LegendViewElement) {
					editElement = ((LegendViewElement)editElement).GraphViewElement;
				}
				
				if (editElement is GraphViewElement) {
					DataSet plotsData = graphManipulator.getPlotsData();
					string[] plotIds = plotsData.getKeys();
					bool somePlotchecked = false;
					bool somePlotUnchecked = false;
					for (int i = 0; i < plotIds.Length; i++) {
						string plotId = plotIds[i];
						CheckState curCheckState = GetAppearanceCheckState(graphManipulator, plotId, cmd);
						// Anything but Unchecked counts as on here, so an Indeterminate plot
						// result sets somePlotchecked.
						bool isChecked = curCheckState != CheckState.Unchecked;
						if (isChecked) {
							somePlotchecked = true;
						} else {
							somePlotUnchecked = true;
						}
					}
				
					if (somePlotchecked && !somePlotUnchecked) {
						return CheckState.Checked;
					} else if (somePlotUnchecked && !somePlotchecked) {
						return CheckState.Unchecked;
					} else {
						return CheckState.Indeterminate;
					}
				} else {
					return CheckState.Indeterminate;
				}
			}
		}

		/// <summary>
		/// Indeterminate results set neither flag. Checked plus Indeterminate therefore gives
		/// Checked, Checked plus Unchecked gives Indeterminate, and an empty selection gives
		/// Indeterminate.
		/// </summary>
		private CheckState GetAppearanceCheckState(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors, UICommand cmd) {
			bool someChecked = false;
			bool someUnchecked = false;
			for (int i = 0; i < nInteractors; i++) {
				CheckState curCheckState = GetAppearanceCheckState(graphManipulator, interactors[i], cmd);
				if (curCheckState == CheckState.Checked) {
					someChecked = true;
				}
				if (curCheckState == CheckState.Unchecked) {
					someUnchecked = true;
				}
			}

			CheckState commonCheckState = CheckState.Indeterminate;
			if (someChecked && !someUnchecked) {
				commonCheckState = CheckState.Checked;
			}
			if (someUnchecked && !someChecked) {
				commonCheckState = CheckState.Unchecked;
			}

			return commonCheckState;
		}

		/// <summary>
		/// Writes the boolean into that plot's DataSet; commands without a key are ignored.
		/// </summary>
		private void SetAppearanceCheckState(GraphManipulator graphManipulator, string plotId, UICommand cmd, bool newState) {
			string appearanceProperty = GetAppearancePropertyKey(cmd);
			if (appearanceProperty == null) {
				return;
			}

			DataSet plotData = graphManipulator.getPlotData(plotId);
			plotData.setBoolean(appearanceProperty, newState);
		}

		/// <summary>
		/// The plot-specific path and the graph-wide path are checked independently. An interactor
		/// whose edit element is a graph or legend view writes to every plot of the graph.
		/// </summary>
		private void SetAppearanceCheckState(GraphManipulator graphManipulator, LayoutObjectInteractor interactor, UICommand cmd, bool newState) {
			string appearanceProperty = GetAppearancePropertyKey(cmd);
			if (appearanceProperty == null) {
				return;
			}

			if (interactor is GraphPlotLayoutInteractor) {
				GraphPlotLayoutInteractor plotInteractor = (GraphPlotLayoutInteractor)interactor;
				string plotId = plotInteractor.PlotId;
				SetAppearanceCheckState(graphManipulator, plotId, cmd, newState);
			}

			if (interactor is LegendPlotLayoutInteractor) {
				LegendPlotLayoutInteractor plotInteractor = (LegendPlotLayoutInteractor)interactor;
				string plotId = plotInteractor.PlotId;
				SetAppearanceCheckState(graphManipulator, plotId, cmd, newState);
			}

			ReportEditElement editElement = report.getEditElement(interactor);
			if (editElement is LegendViewElement) {
				editElement = ((LegendViewElement)editElement).GraphViewElement;
			}
				
			if (editElement is GraphViewElement) {
				DataSet plotsData = graphManipulator.getPlotsData();
				string[] plotIds = plotsData.getKeys();
				foreach (string plotId in plotIds) {
					SetAppearanceCheckState(graphManipulator, plotId, cmd, newState);
				}
			}
		}

		/// <summary>
		/// Applies the same new state to each interactor in turn; nothing is returned or
		/// aggregated.
		/// </summary>
		private void SetAppearanceCheckState(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors, UICommand cmd, bool newState) {
			for (int i = 0; i < nInteractors; i++) {
				SetAppearanceCheckState(graphManipulator, interactors[i], cmd, newState);
			}
		}

		/// <summary>
		/// A missing "scaling.mergeType" key means NONE. The value is stored as an integer and cast
		/// back to the enum.
		/// </summary>
		private AxisMergeType GetAxisMergeType(GraphManipulator graphManipulator, string axisId) {
			DataSet axisData = graphManipulator.getAxisData(axisId).AxisData;
			if (!axisData.exists("scaling.mergeType")) {
				return AxisMergeType.NONE;
			} else {
				return (AxisMergeType)axisData.getRawInteger("scaling.mergeType");
			}
		}

		/// <summary>
		/// Reads the raw "axisType" integer and compares it with ScalarAxis.YAXIS.
		/// </summary>
		private bool IsYAxis(GraphManipulator graphManipulator, string axisId) {
			DataSet axisData = graphManipulator.getAxisData(axisId).AxisData;
			return axisData.getRawInteger("axisType") == ScalarAxis.YAXIS;
		}

		/// <summary>
		/// An axis interactor reports its own axis. A graph or legend reports the merge type shared
		/// by all Y axes. (AxisMergeType)(-1) stands for mixed or not applicable, and it is also
		/// the result when the graph has no Y axis.
		/// </summary>
		private AxisMergeType GetAxisMergeType(GraphManipulator graphManipulator, LayoutObjectInteractor interactor) {
			string axisId = GetAxisId(interactor);
			if (axisId != null) {
				return GetAxisMergeType(graphManipulator, axisId);
			} else {
				ReportEditElement editElement = report.getEditElement(interactor);
				if (editElement is LegendViewElement) {
					editElement = ((LegendViewElement)editElement).GraphViewElement;
				}
				
				if (editElement is GraphViewElement) {
					DataSet axesData = graphManipulator.getAxesData();
					string[] axisIds = axesData.getKeys();
					AxisMergeType mergeType = (AxisMergeType)(-1);
					// False until the first Y axis is found; that axis sets the value the others
					// must match.
					bool first = false;
					for (int i = 0; i < axisIds.Length; i++) {
						string curAxisId = axisIds[i];
						if (IsYAxis(graphManipulator, curAxisId)) {
							AxisMergeType curMergeType = GetAxisMergeType(graphManipulator, curAxisId);
							if (!first) {
								mergeType = curMergeType;
								first = true;
							} else if (curMergeType != mergeType) {
								return (AxisMergeType)(-1);
							}
						}
					}

					return mergeType;
				} else {
					return (AxisMergeType)(-1);
				}
			}
		}

		/// <summary>
		/// Common merge type across the selection. Any difference, including one against a -1
		/// result, gives -1. For example, OFFSET, OFFSET, SCALE give -1, and an empty selection
		/// also gives -1.
		/// </summary>
		private AxisMergeType GetAxisMergeType(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors) {
			AxisMergeType mergeType = (AxisMergeType)(-1);
			bool first = false;
			for (int i = 0; i < nInteractors; i++) {
				AxisMergeType curMergeType = GetAxisMergeType(graphManipulator, interactors[i]);
				if (!first) {
					mergeType = curMergeType;
					first = true;
				} else if (curMergeType != mergeType) {
					return (AxisMergeType)(-1);
				}
			}

			return mergeType;
		}

		/// <summary>
		/// Stores the enum as an integer under the same key that GetAxisMergeType reads.
		/// </summary>
		private void SetAxisMergeType(GraphManipulator graphManipulator, string axisId, AxisMergeType mergeType) {
			DataSet axisData = graphManipulator.getAxisData(axisId).AxisData;
			axisData.setInteger("scaling.mergeType", (int)mergeType);
		}

		/// <summary>
		/// An axis interactor sets its own axis. A graph or legend sets every Y axis; X axes keep
		/// their merge type.
		/// </summary>
		private void SetAxisMergeType(GraphManipulator graphManipulator, LayoutObjectInteractor interactor, AxisMergeType mergeType) {
			string axisId = GetAxisId(interactor);
			if (axisId != null) {
				SetAxisMergeType(graphManipulator, axisId, mergeType);
			}

			ReportEditElement editElement = report.getEditElement(interactor);
			if (editElement is LegendViewElement) {
				editElement = ((LegendViewElement)editElement).GraphViewElement;
			}
				
			if (editElement is GraphViewElement) {
				DataSet axesData = graphManipulator.getAxesData();
				string[] axisIds = axesData.getKeys();
				for (int i = 0; i < axisIds.Length; i++) {
					string curAxisId = axisIds[i];
					if (IsYAxis(graphManipulator, curAxisId)) {
						SetAxisMergeType(graphManipulator, curAxisId, mergeType);
					}
				}
			}
		}

		private void SetAxisMergeType(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors, AxisMergeType mergeType) {
			for (int i = 0; i < nInteractors; i++) {
				SetAxisMergeType(graphManipulator, interactors[i], mergeType);
			}
		}

		/// <summary>
		/// Writes both scaling and unit type, so every scaling command also rewrites the unit type
		/// with the value it is given.
		/// </summary>
		private void SetScalingType(GraphManipulator graphManipulator, string axisId, ScalingType scalingType, AxisUnitType unitType) {
			DataSet axisData = graphManipulator.getAxisData(axisId).getAxisData();
			ScalarAxisType scalarAxis = (ScalarAxisType)graphManipulator.getAxisType(axisId);
			scalarAxis.SetScaling(axisData, scalingType);
			scalarAxis.SetUnitType(axisData, unitType);
		}

		/// <summary>
		/// onlyY limits only the graph-wide path. An interactor with an axis id is set whatever its
		/// direction.
		/// </summary>
		private void SetScalingType(GraphManipulator graphManipulator, LayoutObjectInteractor interactor, ScalingType scalingType, AxisUnitType unitType, bool onlyY) {
			string axisId = GetAxisId(interactor);
			if (axisId != null) {
				SetScalingType(graphManipulator, axisId, scalingType, unitType);
			}

			ReportEditElement editElement = report.getEditElement(interactor);
			if (editElement is LegendViewElement) {
				editElement = ((LegendViewElement)editElement).GraphViewElement;
			}
				
			if (editElement is GraphViewElement) {
				DataSet axesData = graphManipulator.getAxesData();
				string[] axisIds = axesData.getKeys();
				for (int i = 0; i < axisIds.Length; i++) {
					string curAxisId = axisIds[i];
					if (!onlyY || IsYAxis(graphManipulator, curAxisId)) {
						SetScalingType(graphManipulator, curAxisId, scalingType, unitType);
					}
				}
			}
		}

		/// <summary>
		/// Applies one scaling and unit type to each interactor in turn.
		/// </summary>
		private void SetScalingType(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors, ScalingType scalingType, AxisUnitType unitType, bool onlyY) {
			for (int i = 0; i < nInteractors; i++) {
				SetScalingType(graphManipulator, interactors[i], scalingType, unitType, onlyY);
			}
		}

		/// <summary>
		/// Y axis ids in the order getKeys returns them. The ArrayList is converted to a typed
		/// string[] for the callers.
		/// </summary>
		string[] GetYAxisIds(GraphManipulator graphManipulator) {
			DataSet axesData = graphManipulator.getAxesData();
			string[] axisIds = axesData.getKeys();
			ArrayList yAxisIds = new ArrayList();
			for (int i = 0; i < axisIds.Length; i++) {
				string curAxisId = axisIds[i];
				if (IsYAxis(graphManipulator, curAxisId)) {
					yAxisIds.Add(curAxisId);
				}
			}

			return (string[])yAxisIds.ToArray(typeof(string));
		}

		/// <summary>
		/// Refreshes the selection cache before resolving, so a changed selection is not answered
		/// with a graph resolved for an earlier one.
		/// </summary>
		internal GraphViewElement GetInteractorGraph(LayoutObjectInteractor[] interactors) {
			int nInteractors = interactors.Length;
			updateCacheInteractors(interactors, nInteractors);
			GraphViewElement graphView = getInteractorGraph(interactors, nInteractors);
			return graphView;
		}

		/// <summary>
		/// Timing counters shared by all instances. counter counts updateCommand calls, and tickSum
		/// adds up the milliseconds spent in them since the last console report.
		/// </summary>
		static int counter = 0;
		static DateTime timeLastPrint = DateTime.MinValue;
		static bool hasTimeLastPrint = false;
		static int counterLastPrint = 0;
		static long tickSum = 0;

		/// <summary>
		/// Sets the enabled and check state on cu for the selected graph items. It returns true for
		/// most commands it handles and false when the selection does not resolve to one graph or
		/// the command does not apply.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu, LayoutObjectInteractor[] interactors, int nInteractors) {
			counter++;
			DateTime enter = DateTime.Now;

			// Reports at most about once per second. For example, 50 calls in 1000 ms with tickSum
			// 20 print 50 per second and a timePerSec of 0.02. On the first call timeLastPrint is
			// MinValue, so the interval is huge and the printed rate is close to zero.
			if (!hasTimeLastPrint || enter - timeLastPrint > TimeSpan.FromMilliseconds(1000d)) {
				int curCounter = counter - counterLastPrint;
				long deltaMilliSec = (long)(enter - timeLastPrint).TotalMilliseconds;
				double updateCommandsPerSec = (curCounter / (double)deltaMilliSec) * 1000d;
				double timePerSec = tickSum / (double)deltaMilliSec;
				Console.WriteLine("updateCommands per second: " + updateCommandsPerSec + ", timePerSec: " + timePerSec);
				timeLastPrint = enter;
				hasTimeLastPrint = true;
				counterLastPrint = counter;
				tickSum = 0;
			}

			// try/finally adds the elapsed time to tickSum even on early returns and exceptions.
			try {
				updateCacheInteractors(interactors, nInteractors);
				GraphViewElement graphView = getInteractorGraph(interactors, nInteractors);
				if (graphView != null) {
					GraphManipulator graphManipulator = graphView.getGraphManipulator();
					DataSet graphData = graphManipulator.getGraphData();
					setCachedGraphData(graphData);

					// refersToGraph is true only for a single interactor whose edit element is the
					// resolved graph itself, with a legend mapped to its graph.
					bool refersToGraph = false;
					if (nInteractors == 1) {
						ReportEditElement editElement = report.getEditElement(interactors[0]);
						if (editElement is LegendViewElement) {
							editElement = ((LegendViewElement)editElement).GraphViewElement;
						}
						refersToGraph = editElement == graphView;
					}

					if (cmd == ReportCommand.PROPERTIES) {
						cu.enable();
						return true;
					} else if (cmd == PlotCommand.SCALING_CURRENT || cmd == PlotCommand.SCALING_ABSOLUTE
						|| cmd == PlotCommand.SCALING_RELATIVE || cmd == PlotCommand.SCALING_LINEAR
						|| cmd == PlotCommand.SCALING_LOG) {
						// For the whole graph the summary covers its Y axes. Otherwise it covers
						// the selected axes, and any non-axis interactor makes it null.
						AxesData axesData;
						if (refersToGraph) {
							string[] yAxisIds = GetYAxisIds(graphManipulator);
							axesData = getAxesData(graphManipulator, yAxisIds);
						} else {
							axesData = getAxesData(graphManipulator, interactors, nInteractors);
						}

						// A null summary leaves cu unchanged but still reports the command as
						// handled.
						if (axesData == null) {
							return true;
						}

						// SCALING_CURRENT is always shown as the active choice whenever it is
						// offered.
						if (cmd == PlotCommand.SCALING_CURRENT) {
							cu.enable();
							cu.Checked = true;
						}
						if (cmd == PlotCommand.SCALING_ABSOLUTE) { // Even if there are no axes curr. converting to/from time is not possible
							cu.Enabled = axesData.canUseTime;
							cu.Checked = axesData.sameScaling && (axesData.unitType == AxisUnitType.TIME);
						}
						if (cmd == PlotCommand.SCALING_RELATIVE) {
							cu.Enabled = axesData.canUseTime;
							cu.Checked = axesData.sameScaling && (axesData.unitType == AxisUnitType.RELATIVE_TIME);
						}
						if (cmd == PlotCommand.SCALING_LINEAR) {
							cu.enable();
							cu.Checked = axesData.sameScaling && (axesData.scaling == ScalingType.LINEAR);
						}
						if (cmd == PlotCommand.SCALING_LOG) {
							cu.enable();
							cu.Checked = axesData.sameScaling && (axesData.scaling == ScalingType.LOGARITHMIC);
						} 
						return true;
					} else if (cmd == PlotCommand.AUTOSCALE_ALL || cmd == PlotCommand.AUTOSCALE_X || cmd == PlotCommand.AUTOSCALE_X_RIGHT
						|| cmd == PlotCommand.LOCK_XAXIS_RANGE || cmd == PlotCommand.AUTOSCALE_Y) {

						if (cmd == PlotCommand.AUTOSCALE_ALL) {
							Console.WriteLine("Autoscale all");
						}

						AxesData axesData;
						if (refersToGraph) {
							// For a whole graph, the summary covers all axes, so both X and Y
							// rescale states are shown. A cached summary is reused only when it was
							// built from all axes.
							if (cachedAxesData != null && AreStringArraysEqual(cachedAxesDataIds, graphManipulator.getAxesData().getKeys())) {
								axesData = cachedAxesData;
							} else {
								axesData = getAxesData(graphManipulator, graphManipulator.getAxesData().getKeys());
							}
						} else {
							axesData = getAxesData(graphManipulator, interactors, nInteractors);
						}

						if (axesData == null) {
							return true;
						}

						// Check marks follow the combined rescale value. For example, if every X
						// axis is ALL_X, AUTOSCALE_X is checked. Mixed X axes give NONE, and then
						// no X command is checked. For the whole graph the commands stay enabled
						// even without an axis of that direction.
						if (cmd == PlotCommand.AUTOSCALE_X) {
							cu.Enabled = axesData.hasXAxis || refersToGraph;
							cu.Checked = (axesData.xRescale == StandardAutoscale.ALL_X);
						} else if (cmd == PlotCommand.AUTOSCALE_X_RIGHT) {
							cu.Enabled = axesData.hasXAxis || refersToGraph;
							cu.Checked = (axesData.xRescale == StandardAutoscale.LEFT_X_BORDER);
						} else if (cmd == PlotCommand.LOCK_XAXIS_RANGE) {
							cu.Enabled = axesData.hasXAxis || refersToGraph;
							cu.Checked = (axesData.xRescale == StandardAutoscale.GRID_X);
						} else if (cmd == PlotCommand.AUTOSCALE_Y) {
							cu.Enabled = axesData.hasYAxis || refersToGraph;
							cu.Checked = (axesData.yRescale == StandardAutoscale.ALL_Y);
						}
						return true;
					} else if (cmd is PredefinedValuePlotCommand) {
						// Value-plot commands are enabled for plot selections and for the whole
						// graph.
						if (allIsPlots(interactors, nInteractors) || refersToGraph) {
							cu.enable();
						}
						return true;
					} else if (cmd == PredefinedPlotCommand.LINE || cmd == PredefinedPlotCommand.SCATTER || cmd == PredefinedPlotCommand.LINE_SCATTER) {
						if (!allIsPlots(interactors, nInteractors) && !refersToGraph) {
							return false;
						}
						cu.enable();
						return true;
					} else if (cmd == PlotCommand.SCALE_TO_SHOW_ALL) {
						if (!refersToGraph) {
							return false;
						}
						cu.enable();
						return true;
					} else if (cmd == LabAssistantCommand.SHOW_BASELINE || cmd == LabAssistantCommand.SUBTRACT_BASELINE || cmd == LabAssistantCommand.SHOW_SECTIONS) {
						if (!allIsPlots(interactors, nInteractors) && !refersToGraph) {
							return false;
						}
						CheckState curCheckState = GetAppearanceCheckState(graphManipulator, interactors, nInteractors, cmd);
						cu.CheckState = curCheckState;
						cu.enable();

						return true;
					} else if (cmd == PlotCommand.MULTI_OFFSET || cmd == PlotCommand.MULTI_SCALE) {
						if (allIsAxes(interactors, nInteractors, true) || refersToGraph) {
							AxisMergeType curAxisMergeType = GetAxisMergeType(graphManipulator, interactors, nInteractors);
							if (cmd == PlotCommand.MULTI_OFFSET) {
								cu.Checked = curAxisMergeType == AxisMergeType.OFFSET;
							}
							if (cmd == PlotCommand.MULTI_SCALE) {
								cu.Checked = curAxisMergeType == AxisMergeType.SCALE;
							}

							// A mixed merge type overrides the Checked value just set with
							// Indeterminate. This branch then falls through to return false.
							if (curAxisMergeType == (AxisMergeType)(-1)) {
								cu.CheckState = CheckState.Indeterminate;
							}

							cu.enable();
						}
					}
				}

				return false;

			} finally {
				DateTime exit = DateTime.Now;
				tickSum += (long)(exit - enter).TotalMilliseconds;
			}
		}

		/// <summary>
		/// Carries out the command for the selected graph items and rebuilds the graph after any
		/// change. It returns true when the command was handled and false when the selection does
		/// not resolve to one graph or the command does not apply.
		/// </summary>
		public bool processCommand(UICommand cmd, CommandState cmdState, LayoutObjectInteractor[] interactors, int nInteractors) {
			updateCacheInteractors(interactors, nInteractors);
			GraphViewElement graphView = getInteractorGraph(interactors, nInteractors);
			if (graphView != null) {
				GraphManipulator graphManipulator = graphView.getGraphManipulator();
				DataSet graphData = graphManipulator.getGraphData();
				setCachedGraphData(graphData);

				bool refersToGraph = false;
				if (nInteractors == 1) {
					ReportEditElement editElement = report.getEditElement(interactors[0]);
					if (editElement is LegendViewElement) {
						editElement = ((LegendViewElement)editElement).GraphViewElement;
					}

					refersToGraph = editElement == graphView;
				}

				// Opens an editor. An axis selection opens the axes editor, a plot selection opens
				// the plots editor, and any other selection opens an editor chosen by the first
				// interactor.
				if (cmd == ReportCommand.PROPERTIES) {
					if (allIsAxes(interactors, nInteractors, true)) {
						string[] axisIds = new string[nInteractors];
						for (int i = 0; i < nInteractors; i++) {
							axisIds[i] = GetAxisId(interactors[i]);
						}

						// Each interactor gets a code from its kind: an axis interactor, or text
						// type 0, 1 or 2. A shared code is passed on, and any difference resets
						// the result to 0 and stops the loop. For example, two axis interactors
						// give 3, while an axis and a type-0 text give 0.
						int dialogType = 0;
						for (int i = 0; i < nInteractors; i++) {
							int curDialogType = 0;
							if (interactors[i] is GraphAxisLayoutInteractor) {
								curDialogType = 3;
							} else if (interactors[i] is GraphTextLayoutInteractor) {
								switch (((GraphTextLayoutInteractor)interactors[i]).getTextType()) {
									case 0:
										curDialogType = 6;
										break;
									case 1:
										curDialogType = 4;
										break;
									case 2:
										curDialogType = 2;
										break;
									default:
										break;
								}
							}

							if (dialogType == 0) {
								dialogType = curDialogType;
							} else if (dialogType != curDialogType) {
								dialogType = 0;
								break;
							}
						}

						graphView.editAxes(axisIds, dialogType);
					} else if (allIsPlots(interactors, nInteractors)) {
						string[] plotIds = new string[nInteractors];
						bool isAllBaseline = true;
						for (int i = 0; i < nInteractors; i++) {
							plotIds[i] = GetPlotId(interactors[i]);
							bool curBaseline = IsBaseline(interactors[i]);
							if (!curBaseline) {
								isAllBaseline = false;
							}
						}

						bool allAreGraphInteractors = AreAllGraphInteractors(interactors, nInteractors);
						// The plot type depends only on whether every selected plot is a baseline;
						// legend entries count as non-baseline.
						int plotType = (isAllBaseline ? 6 : 4);
						bool editLineOnly = allAreGraphInteractors;
						// The plots editor gets a clone of the graph data, not the live DataSet.
						DataSet clonedGraphData = graphView.GetClonedGraphData();
						graphView.editPlots(clonedGraphData, plotIds, plotType, editLineOnly);
					} else {
						// The selection is neither all axes nor all plots, so the first interactor
						// decides: its legend is edited, or else the whole graph is.
						ReportEditElement editElement = report.getEditElement(interactors[0]);
						if (editElement is LegendViewElement) {
							LegendViewElement legendElement = (LegendViewElement)editElement;
							legendElement.Edit();
						} else {
							bool allAreGraphInteractors = AreAllGraphInteractors(interactors, nInteractors);
							bool editLineOnly = allAreGraphInteractors;
							graphView.edit(editLineOnly);
						}
					}
					return true;
				} else if (cmd == PlotCommand.SCALING_CURRENT || cmd == PlotCommand.SCALING_ABSOLUTE
					|| cmd == PlotCommand.SCALING_RELATIVE|| cmd == PlotCommand.SCALING_LINEAR
					|| cmd == PlotCommand.SCALING_LOG) {
					bool changed = false;
					ScalingType newScalingType = ScalingType.LINEAR;
					AxisUnitType newUnitType = AxisUnitType.VALUE;
					bool onlyY = false;

					AxesData axesData;
					// For the whole graph only Y axes are read and written, matching the Y-axis
					// summary used to decide the toggles.
					if (refersToGraph) {
						onlyY = true;
						string[] yAxisIds = GetYAxisIds(graphManipulator);
						axesData = getAxesData(graphManipulator, yAxisIds);
					} else {
						axesData = getAxesData(graphManipulator, interactors, nInteractors);
					}

					if (axesData == null) {
						return true;
					}

					// ABSOLUTE always sets LINEAR scaling with TIME units. Nothing changes when
					// some axis can neither change its unit nor use seconds.
					if (cmd == PlotCommand.SCALING_ABSOLUTE) { // Even if there are no axes curr. converting to/from time is not possible
						if (axesData.canUseTime) {
							changed = true;
							newScalingType = ScalingType.LINEAR;
							newUnitType = AxisUnitType.TIME;
						}
					}

					// RELATIVE toggles. If every axis already shows relative time, they switch to
					// TIME; otherwise they all switch to RELATIVE_TIME.
					if (cmd == PlotCommand.SCALING_RELATIVE) {
						if (axesData.canUseTime) {
							changed = true;
							newScalingType = ScalingType.LINEAR;
							if (axesData.sameScaling && (axesData.unitType == AxisUnitType.RELATIVE_TIME)) {
								newUnitType = AxisUnitType.TIME;
							} else {
								newUnitType = AxisUnitType.RELATIVE_TIME;
							}
						}
					}

					// newUnitType keeps its VALUE default here, so LINEAR also writes VALUE as the
					// unit type.
					if (cmd == PlotCommand.SCALING_LINEAR) {
						changed = true;
						newScalingType = ScalingType.LINEAR;
					}

					// LOG toggles. Axes that are all logarithmic go back to LINEAR; any other mix
					// becomes LOGARITHMIC.
					if (cmd == PlotCommand.SCALING_LOG) {
						changed = true;
						if (axesData.sameScaling && (axesData.scaling == ScalingType.LOGARITHMIC)) {
							newScalingType = ScalingType.LINEAR;
						} else {
							newScalingType = ScalingType.LOGARITHMIC;
						}
					}

					// SCALING_CURRENT, and time commands on axes that cannot use time, leave
					// changed false, so nothing is written and the graph is not rebuilt.
					if (changed) {
						SetScalingType(graphManipulator, interactors, nInteractors, newScalingType, newUnitType, onlyY);
						graphView.buildGraph();
					}
					return true;
				} else if (cmd == PlotCommand.AUTOSCALE_ALL || cmd == PlotCommand.AUTOSCALE_X 
					|| cmd == PlotCommand.AUTOSCALE_X_RIGHT || cmd == PlotCommand.LOCK_XAXIS_RANGE
					|| cmd == PlotCommand.AUTOSCALE_Y) {

					// Axis selections without axis labels (text type 1) or the whole graph
					// qualify. Any other selection changes nothing but still returns true.
					string[] axisIds = null;
					if (allIsAxes(interactors, nInteractors, false)) {
						axisIds = new string[nInteractors];
						for (int i = 0; i < nInteractors; i++) {
							string curAxisId = GetAxisId(interactors[i]);
							if (curAxisId == null) {
								axisIds = null;
								break;
							} else {
								axisIds[i] = curAxisId;
							}
						}
					} else if (refersToGraph) {
						axisIds = graphManipulator.getAxesData().getKeys();
					}

					if (axisIds != null) {
						// AUTOSCALE_ALL matches none of these cases, so it keeps NONE and changes
						// no axis.
						StandardAutoscale newRescale = StandardAutoscale.NONE;
						int axisType = -1; // := Undefined
						if (cmd == PlotCommand.AUTOSCALE_X) {
							newRescale = StandardAutoscale.ALL_X;
							axisType = ScalarAxis.XAXIS;
						} else if (cmd == PlotCommand.AUTOSCALE_X_RIGHT) {
							newRescale = StandardAutoscale.LEFT_X_BORDER;
							axisType = ScalarAxis.XAXIS;
						} else if (cmd == PlotCommand.LOCK_XAXIS_RANGE) {
							newRescale = StandardAutoscale.GRID_X;
							axisType = ScalarAxis.XAXIS;
						} else if (cmd == PlotCommand.AUTOSCALE_Y) {
							newRescale = StandardAutoscale.ALL_Y;
							axisType = ScalarAxis.YAXIS;
						}
						if (newRescale != StandardAutoscale.NONE) {
							for (int i = 0; i < axisIds.Length; i++) {
								string curAxisId = axisIds[i];
								DataSet curAxisData = graphManipulator.getAxisData(curAxisId).getAxisData();
								ScalarAxisType curAxisType = (ScalarAxisType)graphManipulator.getAxisType(curAxisId);
								// Only axes of the command's direction are touched. Applying a
								// mode an axis already has switches it back to CURRENT; for
								// example, AUTOSCALE_Y on a Y axis that is already ALL_Y sets
								// CURRENT.
								if (axisType == curAxisType.getId()) {
									if (curAxisType.getRescale(curAxisData) != newRescale) {
										curAxisType.setRescale(curAxisData, newRescale);
									} else {
										curAxisType.setRescale(curAxisData, StandardAutoscale.CURRENT);
									}
								}
							}

							graphView.buildGraph();
						}
					}

					return true;
				} else if (cmd == PlotCommand.SCALE_TO_SHOW_ALL) {
					if (refersToGraph) {
						string[] axisIds = graphManipulator.getAxesData().getKeys();
						for (int i = 0; i < axisIds.Length; i++) {
							string curAxisId = axisIds[i];
							DataSet curAxisData = graphManipulator.getAxisData(curAxisId).getAxisData();
							ScalarAxisType curAxisType = (ScalarAxisType)graphManipulator.getAxisType(curAxisId);
							if (curAxisType.getId() == ScalarAxis.XAXIS) {
								curAxisType.setRescale(curAxisData, StandardAutoscale.ALL_X);
							} else {
								curAxisType.setRescale(curAxisData, StandardAutoscale.ALL_Y);
							}
						}

						graphView.buildGraph();
						return true;
					}
				} else if (cmd == LabAssistantCommand.SHOW_BASELINE || cmd == LabAssistantCommand.SUBTRACT_BASELINE || cmd == LabAssistantCommand.SHOW_SECTIONS) {
					bool appearanceSupported = allIsPlots(interactors, nInteractors) || (refersToGraph);
					if (appearanceSupported) {
						CheckState checkState = GetAppearanceCheckState(graphManipulator, interactors, nInteractors, cmd);
						// A Checked state turns the setting off; Unchecked turns it on.
						bool newState = checkState != CheckState.Checked; // Indeterminate => true
						SetAppearanceCheckState(graphManipulator, interactors, nInteractors, cmd, newState);
						graphView.buildGraph();

						return true;
					}
				} else if (cmd == PlotCommand.MULTI_OFFSET || cmd == PlotCommand.MULTI_SCALE) {
					bool appearanceSupported = allIsAxes(interactors, nInteractors, true) || (refersToGraph);
					if (appearanceSupported) {
						AxisMergeType curAxisMergeType = GetAxisMergeType(graphManipulator, interactors, nInteractors);
						AxisMergeType newAxisMergeType = AxisMergeType.NONE;
						// Choosing the merge type that is already active turns it off (NONE);
						// choosing the other one switches to it.
						if (cmd == PlotCommand.MULTI_OFFSET && curAxisMergeType != AxisMergeType.OFFSET) {
							newAxisMergeType = AxisMergeType.OFFSET;
						}
						if (cmd == PlotCommand.MULTI_SCALE && curAxisMergeType != AxisMergeType.SCALE) {
							newAxisMergeType = AxisMergeType.SCALE;
						}
						// A mixed selection is reset to NONE, whichever command was chosen.
						if (curAxisMergeType == (AxisMergeType)(-1)) {
							newAxisMergeType = AxisMergeType.NONE;
						}

						SetAxisMergeType(graphManipulator, interactors, nInteractors, newAxisMergeType);
						graphView.buildGraph();
						return true;
					}
				} else if (cmd is PredefinedValuePlotCommand) {
					// Selections that are neither plots nor the whole graph are ignored but still
					// reported as handled.
					if (!allIsPlots(interactors, nInteractors) && !refersToGraph) {
						return true;
					}
					string[] plotIds;
					// For the whole graph, every plot gets the predefined value plot; otherwise
					// only the selected plots do.
					if (refersToGraph) {
						plotIds = graphManipulator.getPlotsData().getKeys();
					} else {
						plotIds = new string [nInteractors];
						for (int i = 0; i < nInteractors; i++) {
							plotIds[i] = GetPlotId(interactors[i]);
						}
					}

					graphManipulator.setPredefinedValuePlot(plotIds, ((PredefinedValuePlotCommand)cmd).getLocalizedPlotName());
					graphView.buildGraph();
					return true;
				} else if (cmd == PredefinedPlotCommand.LINE || cmd == PredefinedPlotCommand.SCATTER 
					|| cmd == PredefinedPlotCommand.LINE_SCATTER) {
					// Selected plots are converted in place to the predefined line or scatter
					// style.
					if (allIsPlots(interactors, nInteractors)) {
						PredefinedPlot predefinedPlot = ((PredefinedPlotCommand)cmd).getPredefinedPlot();
						for (int i = 0; i < nInteractors; i++) {
							predefinedPlot.convert(graphManipulator, 
								graphManipulator.getPlotData(GetPlotId(interactors[i])));
						}
						
						graphView.buildGraph();
						return true;
					} else if (refersToGraph) {
						PredefinedPlot predefinedPlot = ((PredefinedPlotCommand)cmd).getPredefinedPlot();
						DataSet clonedGraphData = graphView.GetClonedGraphData();
						// The new manipulator works on the clone, so the new plot is added only to
						// the data handed to editPlots.
						GraphManipulator newGraphManipulator = new GraphManipulator(clonedGraphData);
						DataSet plotData = new DataSet();
						predefinedPlot.convert(newGraphManipulator, plotData);
						string newPlotId = newGraphManipulator.addPlotData(plotData);
						bool allAreGraphInteractors = AreAllGraphInteractors(interactors, nInteractors);
						bool editLineOnly = allAreGraphInteractors;
						graphView.editPlots(clonedGraphData, new string[] { newPlotId }, 2, editLineOnly);
						graphView.buildGraph();

						return true;
					}
				}

			}
				
			return false;
		}

		/// <summary>
		/// Full scaling submenu, used when log axes are enabled and time units are possible.
		/// </summary>
		private static UICommand[] allScalingCmds = { PlotCommand.SCALING_LINEAR, 
													  PlotCommand.SCALING_LOG,
													  PlotCommand.SCALING_RELATIVE, 
													  PlotCommand.SCALING_ABSOLUTE };
		/// <summary>
		/// Time-unit commands, offered alone when log axes are disabled.
		/// </summary>
		private static UICommand[] timeScalingCmds = { PlotCommand.SCALING_RELATIVE, 
													   PlotCommand.SCALING_ABSOLUTE };
		/// <summary>
		/// Linear and log commands, offered when time units are not possible.
		/// </summary>
		private static UICommand[] noTimeScalingCmds = { PlotCommand.SCALING_LINEAR, 
													     PlotCommand.SCALING_LOG };
		/// <summary>
		/// X rescale entries, added only when the selection contains an X axis.
		/// </summary>
		private static UICommand[] xRescaleCmds = { PlotCommand.AUTOSCALE_X, 
													PlotCommand.AUTOSCALE_X_RIGHT,
													PlotCommand.LOCK_XAXIS_RANGE };
		private static UICommand[] yRescaleCmds = { PlotCommand.AUTOSCALE_Y };
		/// <summary>
		/// Standard edit entries that open the plot and graph menus.
		/// </summary>
		private static UICommand[] stdEditCommands = { UICommand.CUT, UICommand.COPY, UICommand.PASTE, UICommand.DELETE };


		/// <summary>
		/// Rebuilds the axis flags from the selection without using the cache and without reading
		/// rescale values. SCALING_CURRENT is added only when the axes differ. With log axes
		/// disabled, only the time commands are offered, and only when time is possible. Otherwise
		/// all four commands are offered, or just linear and log. The X and Y rescale groups are
		/// separated only when both are present.
		/// </summary>
		private CommandSet buildAxesCommandSet(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors) {
			bool canUseTime = true;
			bool hasXAxis = false;
			bool hasYAxis = false;
			ScalingType scaling = ScalingType.LINEAR;
			AxisUnitType unitType = AxisUnitType.VALUE;
			bool sameScaling = true;
			for (int i = 0; i < nInteractors; i++) {
				string axisId = GetAxisId(interactors[i]);
				// getContextMenu calls this only after allIsAxes, so each interactor here carries
				// an axis id.
				DataSet axisData = graphManipulator.getAxisData(axisId).getAxisData();
				ScalarAxisType scalarAxis = (ScalarAxisType)graphManipulator.getAxisType(axisId);
				if (scalarAxis.getId() == ScalarAxis.XAXIS) {
					hasXAxis = true;
				} else if (scalarAxis.getId() == ScalarAxis.YAXIS) {
					hasYAxis = true;
				}

				// Curves with no basic unit, no mass units and no lengths units cant be shown as relative
				if (!scalarAxis.canChangeUnit(graphManipulator, axisId) && (!GaltaVan.Util.StringUtilities.Equals(scalarAxis.getUnit(axisData), "s"))) {
					canUseTime = false;
				}

				ScalingType curScaling = scalarAxis.GetScaling(axisData);
				if (i > 0 && curScaling != scaling) {
					sameScaling = false;
				}
				scaling = curScaling;

				AxisUnitType curUnitType = scalarAxis.GetUnitType(axisData);
				if (i > 0 && curUnitType != unitType) {
					sameScaling = false;
				}
				unitType = curUnitType;
			}

			StaticCommandSet scalingCmdSet = new StaticCommandSet();
			if (!sameScaling) {
				scalingCmdSet.add(PlotCommand.SCALING_CURRENT);
			}
			if (!LogAxis.Enabled) {
				if (canUseTime) {
					scalingCmdSet.add(timeScalingCmds);
				}
			} else if (canUseTime) {
				scalingCmdSet.add(allScalingCmds);
			} else {
				scalingCmdSet.add(noTimeScalingCmds);
			}


			StaticCommandSet rescaleCmdSet = new StaticCommandSet();
			if (hasXAxis) {
				rescaleCmdSet.add(xRescaleCmds);
			}
			if (hasYAxis) {
				if (hasXAxis) {
					rescaleCmdSet.add(UICommand.SEPARATOR);
				}
				rescaleCmdSet.add(yRescaleCmds);
			}


			StaticCommandSet axesCmdSet = new StaticCommandSet();
			// Scaling and rescale submenus come first, then PROPERTIES as the default command.
			axesCmdSet.add(new CommandData(scalingCmdSet, LabAssistantResources.GetDefaultString("scaling")));
			axesCmdSet.add(new CommandData(rescaleCmdSet, LabAssistantResources.GetDefaultString("rescale")));
			axesCmdSet.add(UICommand.SEPARATOR);
			axesCmdSet.add(UICommandManager.getCommandData(ReportCommand.PROPERTIES).setDefaultCommand(true));
			return axesCmdSet;
		}

		/// <summary>
		/// Axis interactors always qualify, and so do text types 0 and 2. Type 1 qualifies only
		/// with includeAxisLabels. An empty selection returns true.
		/// </summary>
		private bool allIsAxes(LayoutObjectInteractor[] interactors, int nInteractors, bool includeAxisLabels) {
			for (int i = 0; i < nInteractors; i++) {
				if (!(interactors[i] is GraphAxisLayoutInteractor)) {
					if (interactors[i] is GraphTextLayoutInteractor) {
						GraphTextLayoutInteractor textInteractor = (GraphTextLayoutInteractor)interactors[i];
						if (textInteractor.getTextType() == 0
							|| textInteractor.getTextType() == 2
							|| (includeAxisLabels && textInteractor.getTextType() == 1)) {
							continue;
						}
					}
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Graph plot, axis and text interactors pass. Any other interactor passes only if its edit
		/// element is a GraphViewElement; legends are not mapped to their graph here.
		/// </summary>
		private bool AreAllGraphInteractors(LayoutObjectInteractor[] interactors, int nInteractors) {
			for (int i = 0; i < nInteractors; i++) {
				LayoutObjectInteractor interactor = interactors[i];
				
				if (!(interactor is GraphPlotLayoutInteractor) 
					&& !(interactor is GraphAxisLayoutInteractor) 
					&& !(interactor is GraphTextLayoutInteractor))
				{
					ReportEditElement editElement = report.getEditElement(interactor);
					if (!(editElement is GraphViewElement)) {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Graph plots and legend entries both count as plots. An empty selection returns true.
		/// </summary>
		private bool allIsPlots(LayoutObjectInteractor[] interactors, int nInteractors) {
			for (int i = 0; i < nInteractors; i++) {
				if (!(interactors[i] is GraphPlotLayoutInteractor) && !(interactors[i] is LegendPlotLayoutInteractor)) {
					return false;
				}
			}

			return true;
		}



		/// <summary>
		/// Builds a submenu with one command per predefined value plot name available for the
		/// plots. It returns null when there are none, so callers add neither the submenu nor its
		/// separator.
		/// </summary>
		private CommandData createPredefinedValuePlotCmdData(GraphManipulator graphManipulator, string[] plotIds) {
			string[] predefinedValuePlots = graphManipulator.getPredefinedValuePlots(plotIds);
			if (predefinedValuePlots.Length > 0) {
				StaticCommandSet predefinedValuePlotCmds = new StaticCommandSet();
				for (int i = 0; i < predefinedValuePlots.Length; i++) {
					predefinedValuePlotCmds.add(new CommandData(
						new PredefinedValuePlotCommand(predefinedValuePlots[i]),
						predefinedValuePlots[i]));
				}

				return new CommandData(predefinedValuePlotCmds, LabAssistantResources.GetDefaultString("gcp_predefinedPlots"));
			} else {
				return null;
			}
		}

		/// <summary>
		/// Menu order: edit commands, separator, the optional value-plot submenu with its
		/// separator, then PROPERTIES.
		/// </summary>
		private CommandSet buildPlotsCommandSet(GraphManipulator graphManipulator, LayoutObjectInteractor[] interactors, int nInteractors) {

			StaticCommandSet plotCommandSet = new StaticCommandSet();
			plotCommandSet.add(stdEditCommands);
			plotCommandSet.add(UICommand.SEPARATOR);

			string[] plotIds = new string[nInteractors];
			for (int i = 0; i < nInteractors; i++) {
				plotIds[i] = GetPlotId(interactors[i]);
			}
			CommandData predefinedValuePlotCmdData = createPredefinedValuePlotCmdData(graphManipulator, plotIds);
			if (predefinedValuePlotCmdData != null) {
				plotCommandSet.add(predefinedValuePlotCmdData);
				plotCommandSet.add(UICommand.SEPARATOR);
			}

			plotCommandSet.add(ReportCommand.PROPERTIES);
			
			return plotCommandSet;
		}

		/// <summary>
		/// Graph menu: edit commands, SCALE_TO_SHOW_ALL, a fixed rescale submenu for both
		/// directions, the optional value-plot submenu built from all plots, then PROPERTIES.
		/// </summary>
		private CommandSet buildGraphViewCommandSet(GraphViewElement graphViewElement) {
			StaticCommandSet graphCommandSet = new StaticCommandSet();
			graphCommandSet.add(stdEditCommands);
			graphCommandSet.add(UICommand.SEPARATOR);
			graphCommandSet.add(PlotCommand.SCALE_TO_SHOW_ALL);
			StaticCommandSet rescaleSet = new StaticCommandSet();
			rescaleSet.add(PlotCommand.AUTOSCALE_X);
			rescaleSet.add(PlotCommand.LOCK_XAXIS_RANGE);
			rescaleSet.add(PlotCommand.AUTOSCALE_X_RIGHT);
			rescaleSet.add(UICommand.SEPARATOR);
			rescaleSet.add(PlotCommand.AUTOSCALE_Y);
			graphCommandSet.add(new CommandData(rescaleSet, LabAssistantResources.GetDefaultString("rescale")));
			graphCommandSet.add(UICommand.SEPARATOR);

			GraphManipulator graphManipulator = graphViewElement.getGraphManipulator();
			string[] plotIds = graphManipulator.getPlotsData().getKeys();
			CommandData predefinedValuePlotCmdData = createPredefinedValuePlotCmdData(graphViewElement.getGraphManipulator(), plotIds);
			if (predefinedValuePlotCmdData != null) {
				graphCommandSet.add(predefinedValuePlotCmdData);
				graphCommandSet.add(UICommand.SEPARATOR);
			}

			graphCommandSet.add(ReportCommand.PROPERTIES);

			return graphCommandSet;
		}

		/// <summary>
		/// The axis check comes before the plot check. A single interactor that is neither an axis
		/// nor a plot gets the graph menu. Mixed multi-selections, and selections spanning several
		/// graphs, get null.
		/// </summary>
		public CommandSet getContextMenu(LayoutObjectInteractor[] interactors, int nInteractors) {
			GraphViewElement editGraph = getInteractorGraph(interactors, nInteractors);
			
			if (editGraph != null) {
				GraphManipulator graphManipulator = editGraph.getGraphManipulator();
				
				if (allIsAxes(interactors, nInteractors, false)) {
					return buildAxesCommandSet(graphManipulator, interactors, nInteractors);
				} else if (allIsPlots(interactors, nInteractors)) {
					return buildPlotsCommandSet(graphManipulator, interactors, nInteractors);
				} else if (nInteractors == 1) {
					return buildGraphViewCommandSet(editGraph);
				}
			}

			return null;
		}

		/// <summary>
		/// PROPERTIES is returned for every selection.
		/// </summary>
		public UICommand getDefaultCommand(LayoutObjectInteractor[] interactors, int nInteractors) {
			return ReportCommand.PROPERTIES;
		}

		/// <summary>
		/// Holds one summary from getAxesData; xRescale and yRescale are NONE when no axis of that
		/// direction exists or the axes disagree.
		/// </summary>
		private sealed class AxesData {
			internal bool hasXAxis;
			internal bool hasYAxis;
			internal bool canUseTime;
			internal bool sameScaling;
			internal ScalingType scaling;
			internal AxisUnitType unitType;
			internal StandardAutoscale xRescale;
			internal StandardAutoscale yRescale;

			internal AxesData(bool hasXAxis, bool hasYAxis, bool canUseTime, bool sameScaling, ScalingType scaling, AxisUnitType unitType, StandardAutoscale xRescale, StandardAutoscale yRescale) {
				this.hasXAxis = hasXAxis;
				this.hasYAxis = hasYAxis;
				this.canUseTime = canUseTime;
				this.sameScaling = sameScaling;
				this.scaling = scaling;
				this.unitType = unitType;
				this.xRescale = xRescale;
				this.yRescale = yRescale;
			}
		}

		/// <summary>
		/// Of its callbacks, only valueChanged acts: it clears the owner's axis summary so the next
		/// command update reads fresh settings.
		/// </summary>
		private sealed class Subscriber : ValueSubscriber, GaltaVan.Util.IEventListener {
			GraphCommandProcessor owner;

			internal Subscriber(GraphCommandProcessor owner) {
				this.owner = owner;
			}

			public void initialValue(Value value) { }
			public void valueChanging(Value value) { }
			public void valueChangedWriteLocked(Value value, ValueChange change, GaltaVan.Util.AbsTime time) { }
			public void valueChanged(Value value, ValueChange change, GaltaVan.Util.AbsTime time) {
				owner.clearCachedData();
			}
		}
	}
}
