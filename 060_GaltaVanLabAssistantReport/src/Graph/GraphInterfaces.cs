using System;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.Util;

using GaltaVan.UI.Widgets;
using LabAssistant;

namespace GaltaVan.LabAssistant.Report.Graph {
	public interface PredefinedPlot {
		string getName();
		string getCategory();
		string getInputDescription();
		string getTemplateName();
		/// <summary>
		/// Converts existing plot data to this predefined plot.
		/// </summary>
		void convert(GraphManipulator graphManipulator, DataSet plotData );
		/// <summary>
		/// Builds plots from the selected columns of a table and returns an array of names.
		/// </summary>
		string[] createFromTable(GraphManipulator graphManipulator, ExternalValue tableReference, TableValue table, String[] selectedColumns);
	}

	public interface PlotTemplateMatcher {
		/// <summary>
		/// Returns an int score for how well the template plot data matches.
		/// </summary>
		int matchTemplatePlot(DataSet templatePlotData);
	}

	/// <summary>
	/// Single bits, so values can be ORed together, for example Filename | Curvename gives 0x9.
	/// </summary>
	[ Flags ]
	public enum NameAssemblyFlags {
		Filename	=	0x00000001,
		Tablename	=	0x00000002,
		Samplename	=	0x00000004,
		Curvename	=	0x00000008,
		// The results report's names: the data series (its table), and the plot's own curve
		IncludeDataRefName	=	Tablename,
		IncludeGroupLabel	=	Curvename
	}

	/// <summary>
	/// How to treat data points that are ignored.
	/// </summary>
	public enum IgnoredData {
		DRAW_NORMAL,
		DRAW_WITH_DIFFERENT_COLORS,
		SKIP_AND_CONNECT,
		SKIP_AND_DISCONNECT
	}

	/// <summary>
	/// SubPropertiesEditor is a synchronized multiple data set provider for 
	/// property editors. Multiple data sets are never used simultaneously.
	/// </summary>
	public interface SubPropertiesEditor : IMultiDataSetProvider {
		void	setDataSet( DataSet[] datas, String[] ids );
		void    setGraphManipulator(GraphManipulator graphManipulator);
		void	setInternalRootReference( RootReference internalReference );
		/// <summary>
		/// Maps a sub-properties value to an index.
		/// </summary>
		int		getSubPropertiesIndex(int subProperties);
	}
}
