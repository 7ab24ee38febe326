namespace GaltaVan.UI
{
    /// <summary>The state of a combo box command when it is run: the item chosen or typed.</summary>
    public class ComboBoxCommandState : CommandState
    {
        private readonly object selectedItem;

        public ComboBoxCommandState(UICommand command, object selectedItem)
            : base(command)
        {
            this.selectedItem = selectedItem;
        }

        public object SelectedItem
        {
            get { return selectedItem; }
        }
    }
}
