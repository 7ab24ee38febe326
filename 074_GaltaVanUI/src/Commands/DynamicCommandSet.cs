namespace GaltaVan.UI
{
    /// <summary>A command set whose entries are made anew each time it is shown.</summary>
    public abstract class DynamicCommandSet : CommandSet
    {
        protected DynamicCommandSet(string id)
            : base(id)
        {
        }
    }
}
