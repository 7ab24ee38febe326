namespace GaltaVan.UI
{
    /// <summary>The state of an items command when it is run: the item chosen.</summary>
    public class ItemsCommandState : CommandState
    {
        private readonly object selectedItem;

        public ItemsCommandState(UICommand command, object selectedItem)
            : base(command)
        {
            this.selectedItem = selectedItem;
        }

        public object getSelectedItem()
        {
            return selectedItem;
        }
    }
}
