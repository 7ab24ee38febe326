namespace GaltaVan.UI
{
    /// <summary>
    /// A command set whose default entry (the one a tool bar button runs when it is clicked
    /// rather than opened) is the one used last.
    /// </summary>
    public class AutoDefaultCommandSet : StaticCommandSet
    {
        public AutoDefaultCommandSet(string id)
            : base(id)
        {
        }

        public void SetLastUsed(UICommand command)
        {
            SetDefault(command);
        }
    }
}
