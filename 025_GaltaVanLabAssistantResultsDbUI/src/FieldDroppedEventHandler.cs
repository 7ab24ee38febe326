/*
 * Declares the handler signature for events carrying FieldDroppedEventArgs.
 */
namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	public delegate void FieldDroppedEventHandler(object sender, FieldDroppedEventArgs e);
}
