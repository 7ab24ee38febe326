namespace GaltaVan.UI
{
    /// <summary>The state of a combo box command when it is run: the item chosen or typed.</summary>
    public class ComboBoxCommandState : CommandState
    {
        private readonly object selectedItem;
        private readonly System.Windows.Forms.ComboBox comboBox;

        public ComboBoxCommandState(UICommand command, object selectedItem)
            : this(command, selectedItem, null)
        {
        }

        public ComboBoxCommandState(UICommand command, object selectedItem, System.Windows.Forms.ComboBox comboBox)
            : base(command)
        {
            this.selectedItem = selectedItem;
            this.comboBox = comboBox;
        }

        /// <summary>The combo box the item was chosen in; null when the command was run otherwise.</summary>
        public System.Windows.Forms.ComboBox ComboBox
        {
            get { return comboBox; }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
        }
    }
}
