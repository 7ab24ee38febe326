namespace GaltaVan.UI
{
    /// <summary>Updates a combo box command; a listener also sets the item shown.</summary>
    public class ComboBoxCommandUpdater : CommandUpdater
    {
        private object selectedItem;
        private bool selectedItemSet;

        public ComboBoxCommandUpdater(UICommand command)
            : base(command)
        {
        }

        public void SetSelectedItem(object item)
        {
            selectedItem = item;
            selectedItemSet = true;
        }

        /// <summary>Shows the item whose text is the string (or the string itself when no item has it).</summary>
        public void SetSelectedString(string text)
        {
            SetSelectedItem(text);
        }

        internal bool SelectedItemSet
        {
            get { return selectedItemSet; }
        }

        internal object SelectedItem
        {
            get { return selectedItem; }
        }
    }
}
