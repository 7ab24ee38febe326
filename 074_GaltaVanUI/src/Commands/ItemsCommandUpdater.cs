namespace GaltaVan.UI
{
    /// <summary>Updates an items command; the listener also gives the items to choose from.</summary>
    public class ItemsCommandUpdater : CommandUpdater
    {
        private object[] items = new object[0];

        public ItemsCommandUpdater(UICommand command)
            : base(command)
        {
        }

        public void setItems(object[] items)
        {
            this.items = items ?? new object[0];
        }

        public object[] getItems()
        {
            return items;
        }
    }
}
