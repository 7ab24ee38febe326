namespace GaltaVan.UI
{
    /// <summary>
    /// A set of commands shown as a menu, a sub-menu, a tool bar or a context menu. A set is a
    /// command itself, so that other sets hold it as an entry (a sub-menu) by its id.
    /// </summary>
    public abstract class CommandSet : UICommand
    {
        private static int anonymousCount;
        private readonly int position;

        protected CommandSet(string id)
            : this(id, 0)
        {
        }

        /// <param name="position">where the set goes among the menus of a menu bar, lowest first</param>
        protected CommandSet(string id, int position)
            : base(id ?? NextAnonymousId())
        {
            this.position = position;
        }

        private static string NextAnonymousId()
        {
            return "commandSet_" + System.Threading.Interlocked.Increment(ref anonymousCount);
        }

        public int Position
        {
            get { return position; }
        }

        /// <summary>The entries as they are now; separators are entries of the separator command.</summary>
        public CommandData[] Entries
        {
            get { return GetEntries(); }
        }

        protected abstract CommandData[] GetEntries();
    }
}
