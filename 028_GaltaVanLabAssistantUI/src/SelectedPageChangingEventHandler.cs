/*
 * Declares the handler signature for events carrying SelectedPageChangingEventArgs.
 */
namespace GaltaVan.LabAssistant.UI
{
    public delegate void SelectedPageChangingEventHandler(object sender, SelectedPageChangingEventArgs e);
}
