namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>Handles a change of a text, such as an interactor's information line.</summary>
	public delegate void TextEventHandler(object sender, TextEventArgs e);
}
