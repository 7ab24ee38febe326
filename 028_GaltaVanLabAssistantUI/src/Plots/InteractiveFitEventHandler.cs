namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>Handles a change or the end of an interactive fit.</summary>
	public delegate void InteractiveFitEventHandler(object source, InteractiveFitEventArgs e);
}
