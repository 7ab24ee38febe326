namespace GaltaVan.UI
{
    /// <summary>Shows a command as a combo box of items; choosing or typing an item runs the command with it.</summary>
    public class ComboBoxCommandData : CommandData
    {
        private readonly object[] items;
        private readonly object defaultItem;
        private readonly IItemsEditor editor;
        private readonly int width;
        private readonly int dropDownWidth;

        /// <param name="editor">turns typed text into an item; null makes the combo box a list only</param>
        /// <param name="width">width of the box in pixels</param>
        /// <param name="dropDownWidth">width of the drop-down list; 0 for the width of the box</param>
        public ComboBoxCommandData(UICommand command, object[] items, object defaultItem,
            string toolTipText, IItemsEditor editor, int width, int dropDownWidth)
            : base(command, null, toolTipText)
        {
            this.items = items;
            this.defaultItem = defaultItem;
            this.editor = editor;
            this.width = width;
            this.dropDownWidth = dropDownWidth;
        }

        public object[] Items
        {
            get { return items; }
        }

        public object DefaultItem
        {
            get { return defaultItem; }
        }

        public IItemsEditor Editor
        {
            get { return editor; }
        }

        public int Width
        {
            get { return width; }
        }

        public int DropDownWidth
        {
            get { return dropDownWidth; }
        }

        /// <summary>The combo box that shows the command; null for a plain one.</summary>
        protected internal virtual System.Windows.Forms.ComboBox CreateComboBox()
        {
            return null;
        }
    }
}
