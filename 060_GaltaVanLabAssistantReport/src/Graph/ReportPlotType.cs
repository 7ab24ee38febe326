using System;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// A kind of report plot (line/scatter, event, area, function): the fields of its plot data
	/// set, the plot part made from them and the property pages that edit them. One instance a
	/// kind, found by the id stored in the data set ("plotType").
	/// </summary>
	public abstract class ReportPlotType
	{
		public static readonly LineScatterPlotType LINE_SCATTER = new LineScatterPlotType();
		public static readonly EventPlotType Event = new EventPlotType();
		public static readonly AreaPlotType Area = new AreaPlotType();
		public static readonly FunctionPlotType Function = new FunctionPlotType();

		private static readonly ReportPlotType[] plotTypes = { LINE_SCATTER, Event, Area, Function };

		public static ReportPlotType[] getPlotTypes()
		{
			return (ReportPlotType[]) plotTypes.Clone();
		}

		/// <summary>The kind with the id, or null.</summary>
		public static ReportPlotType getPlotTypeWithId(PlotType id)
		{
			foreach (ReportPlotType plotType in plotTypes)
				if (plotType.getId() == id)
					return plotType;
			return null;
		}

		#region ReportPlotType members

		/// <summary>Gives plotData this kind's id and every field it lacks, from the template or a default.</summary>
		public abstract void initializeDataSet(DataSet plotData, DataSet templatePlotData);

		/// <summary>The plot part for the plot data, on axes from the dictionary (by id); null if it cannot be made.</summary>
		public abstract PlotPart createPlot(ReportPlotData reportPlotData, IDictionary axesDictionary);

		public abstract string getName();

		public abstract Type[] getPropertyPages();

		public abstract PlotType getId();

		/// <summary>The value the plot shows, or null when it shows none.</summary>
		public abstract ExternalValue getSourceValue(DataSet plotData);

		/// <summary>Sets the plot data up as the predefined plot; false when this kind cannot.</summary>
		public abstract bool initPredefinedValuePlot(GraphManipulator graphManipulator, PredefinedValuePlot.PlotInfo plotInfo, DataSet plotData);

		#endregion
	}
}
