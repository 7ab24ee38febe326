// Stand-in for DevComponents.DotNetBar (outside UI library, not served by any registry): the bar
// manager of a form. It keeps the form's bars, shows each one in the dock site of its side, and
// gives controls their context menus. The bar definition format is this stand-in's own.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace DevComponents.DotNetBar
{
    public class DotNetBarManager : Component
    {
        readonly Bars bars;
        readonly List<eShortcut> autoDispatchShortcuts = new List<eShortcut>();
        readonly SubItemsCollection contextMenus = new SubItemsCollection(null);
        readonly Dictionary<Control, string> contextMenuNames = new Dictionary<Control, string>();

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

        Form parentForm;

        /// <summary>The form whose bars these are; when it loads, the bars named in DefinitionName are added.</summary>
        public Form ParentForm
        {
            get { return parentForm; }
            set
            {
                if (parentForm != null)
                    parentForm.Load -= LoadDefinition;
                parentForm = value;
                if (parentForm != null)
                    parentForm.Load += LoadDefinition;
            }
        }

        public eDotNetBarStyle Style { get; set; }
        public bool ThemeAware { get; set; }

        /// <summary>
        /// The name of an XML resource of the parent form's assembly that lists bars and their items:
        /// &lt;bars&gt;&lt;bar name="" text="" dockside="Top" dockline="0"&gt;&lt;item type="LabelItem|ButtonItem"
        /// name="" text=""/&gt;&lt;/bar&gt;&lt;/bars&gt;. Empty for none.
        /// </summary>
        public string DefinitionName { get; set; }

        void LoadDefinition(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(DefinitionName))
                return;
            Assembly assembly = parentForm.GetType().Assembly;
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(DefinitionName));
            if (resource == null)
                throw new InvalidOperationException("Bar definition " + DefinitionName + " not found.");
            XmlDocument doc = new XmlDocument();
            using (Stream stream = assembly.GetManifestResourceStream(resource))
                doc.Load(stream);
            foreach (XmlElement barElement in doc.DocumentElement.SelectNodes("bar"))
            {
                Bar bar = new Bar(barElement.GetAttribute("text")) { Name = barElement.GetAttribute("name") };
                foreach (XmlElement itemElement in barElement.SelectNodes("item"))
                {
                    string name = itemElement.GetAttribute("name"), text = itemElement.GetAttribute("text");
                    bar.Items.Add(itemElement.GetAttribute("type") == "LabelItem"
                        ? (BaseItem)new LabelItem(name, text) : new ButtonItem(name, text));
                }
                if (barElement.HasAttribute("dockside"))
                    bar.DockSide = (eDockSide)Enum.Parse(typeof(eDockSide), barElement.GetAttribute("dockside"));
                if (barElement.HasAttribute("dockline"))
                    bar.DockLine = int.Parse(barElement.GetAttribute("dockline"));
                bars.Add(bar);
            }
        }

        /// <summary>Kept as given; not checked here.</summary>
        public string LicenseKey { get; set; }

        /// <summary>The pop-up menus that controls can be given by name.</summary>
        public SubItemsCollection ContextMenus { get { return contextMenus; } }

        /// <summary>Gives a control the context menu of that name (a ButtonItem of ContextMenus), or none for null.</summary>
        public void SetContextMenuEx(Control control, string menuName)
        {
            control.MouseUp -= ShowContextMenu;
            contextMenuNames.Remove(control);
            if (menuName != null)
            {
                contextMenuNames[control] = menuName;
                control.MouseUp += ShowContextMenu;
            }
        }

        void ShowContextMenu(object sender, MouseEventArgs e)
        {
            Control control = (Control)sender;
            string name;
            if (e.Button != MouseButtons.Right || !contextMenuNames.TryGetValue(control, out name))
                return;
            ButtonItem menu = contextMenus[name] as ButtonItem;
            if (menu != null)
                menu.ShowPopup(control, e.Location);
        }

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
