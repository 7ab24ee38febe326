namespace GaltaVan.UI
{
    /// <summary>
    /// Handles commands: updateCommand sets the state of a command (enabled, checked, text) and
    /// processCommand runs it. Each returns false when the listener does not handle the command,
    /// so that the next listener is asked.
    /// </summary>
    public interface IUICommandListener
    {
        bool updateCommand(UICommand cmd, CommandUpdater cu);

        bool processCommand(UICommand cmd, CommandState cmdState);
    }
}
