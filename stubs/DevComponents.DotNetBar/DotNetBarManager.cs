// Stand-in for DevComponents.DotNetBar (outside UI library, not served by any registry): the bar
// manager of a form. It keeps the form's bars and shows each one in the dock site of its side.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public class DotNetBarManager : Component
    {
        readonly Bars bars;
        readonly List<eShortcut> autoDispatchShortcuts = new List<eShortcut>();

        public DotNetBarManager()
        {
            bars = new Bars(this);
            Style = eDotNetBarStyle.Office2003;
        }

        public DotNetBarManager(IContainer container) : this()
        {
            container.Add(this);
        }

        public Bars Bars { get { return bars; } }

        /// <summary>Shortcuts left to the focused control; the items here take no shortcuts of their own.</summary>
        public List<eShortcut> AutoDispatchShortcuts { get { return autoDispatchShortcuts; } }

        public DockSite TopDockSite { get; set; }
        public DockSite BottomDockSite { get; set; }
        public DockSite LeftDockSite { get; set; }
        public DockSite RightDockSite { get; set; }

        public Form ParentForm { get; set; }
        public eDotNetBarStyle Style { get; set; }
        public bool ThemeAware { get; set; }
        public string DefinitionName { get; set; }

        /// <summary>Kept as given; not checked here.</summary>
        public string LicenseKey { get; set; }

        DockSite SiteOf(eDockSide side)
        {
            switch (side)
            {
                case eDockSide.Top: return TopDockSite;
                case eDockSide.Bottom: return BottomDockSite;
                case eDockSide.Left: return LeftDockSite;
                case eDockSide.Right: return RightDockSite;
                default: return null;
            }
        }

        /// <summary>Puts every bar into the dock site of its side, in dock line order.</summary>
        internal void Arrange()
        {
            foreach (eDockSide side in new[] { eDockSide.Top, eDockSide.Bottom, eDockSide.Left, eDockSide.Right })
            {
                DockSite site = SiteOf(side);
                if (site != null)
                    site.Arrange(bars.Where(b => b.DockSide == side).ToList());
            }
        }
    }

    /// <summary>The bars of a manager.</summary>
    public class Bars
    {
        readonly DotNetBarManager owner;
        readonly List<Bar> list = new List<Bar>();

        internal Bars(DotNetBarManager owner)
        {
            this.owner = owner;
        }

        public int Count { get { return list.Count; } }

        public Bar this[int index] { get { return list[index]; } }

        /// <summary>The bar of that name, or null.</summary>
        public Bar this[string name] { get { return list.FirstOrDefault(b => b.Name == name); } }

        public bool Contains(Bar bar) { return list.Contains(bar); }

        internal IEnumerable<Bar> Where(System.Func<Bar, bool> predicate) { return list.Where(predicate); }

        public int Add(Bar bar)
        {
            list.Add(bar);
            bar.Manager = owner;
            owner.Arrange();
            return list.Count - 1;
        }

        public void Remove(Bar bar)
        {
            if (!list.Remove(bar))
                return;
            bar.Manager = null;
            if (bar.Strip.Parent != null)
                bar.Strip.Parent.Controls.Remove(bar.Strip);
            owner.Arrange();
        }
    }
}
