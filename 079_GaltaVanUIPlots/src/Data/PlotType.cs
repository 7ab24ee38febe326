namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The kind of a plot, as stored in data sets ("plotType").
	/// </summary>
	public enum PlotType
	{
		/// <summary>An x/y curve with lines and symbols.</summary>
		LineScatter,
		/// <summary>Event markers from a vector of events.</summary>
		EventVec,
		/// <summary>An area between two curves.</summary>
		ProtXY,
		/// <summary>A curve drawn from a function.</summary>
		Function
	}
}
