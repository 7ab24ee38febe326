namespace GaltaVan.LabAssistant.Report.Graph {
	using DataSets=GaltaVan.DataSets;
	using GaltaVan.UI;
	using GaltaVan.UI.Plots;
	using GaltaVan.UI.TableParts;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.DataSets.Appearance;
	using GaltaVan.DataSets.Tables;


	/// <summary>
	/// An instance of the <code>PredefinedPlotCommand</code> class represents
	/// a command that is used to create one of the predefined plot-types that
	/// are supported. The <code>getPredefinedPlot()</code> method returns a
	/// reference to the {@link PredefinedPlot PredefinedPlot} instance
	/// that this command will create a plot for.
	/// </summary>
	public class PredefinedPlotCommand : UICommand {
		/// <summary>
		/// Shared command instances, one per predefined plot; each pairs a command id with the plot
		/// it creates.
		/// </summary>
		public static readonly PredefinedPlotCommand LINE
			= new PredefinedPlotCommand("predefinedPlot_Line", PredefinedPlots.LINE);
		public static readonly PredefinedPlotCommand SCATTER
			= new PredefinedPlotCommand("predefinedPlot_Scatter", PredefinedPlots.SCATTER);
		public static readonly PredefinedPlotCommand LINE_SCATTER
			= new PredefinedPlotCommand("predefinedPlot_LineScatter", PredefinedPlots.LINE_SCATTER);

		private PredefinedPlot predefinedPlot;

		/// <summary>
		/// The plot reference is stored as given and returned unchanged by getPredefinedPlot().
		/// </summary>
		public PredefinedPlotCommand(string cmdId, PredefinedPlot predefinedPlot)
			: base(cmdId)
		{
			this.predefinedPlot = predefinedPlot;
		}

		public PredefinedPlot getPredefinedPlot() {
			return predefinedPlot;
		}
	}
}
