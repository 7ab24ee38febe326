namespace GaltaVan.UI
{
    /// <summary>
    /// Shows a command as a drop-down button of items. The listener gives the items while the
    /// command is updated (<see cref="ItemsCommandUpdater"/>); choosing one runs the command with it
    /// (<see cref="ItemsCommandState"/>).
    /// </summary>
    public class ItemsCommandData : CommandData
    {
        public ItemsCommandData(UICommand command)
            : base(command)
        {
        }
    }
}
