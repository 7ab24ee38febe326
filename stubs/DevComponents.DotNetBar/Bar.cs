// Stand-in for DevComponents.DotNetBar (outside UI library): a bar, a tool or menu bar of items,
// shown as a ToolStrip in the dock site of its side once it is added to a manager's Bars.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public class Bar : Component
    {
        internal readonly ToolStrip Strip = new ToolStrip();
        internal DotNetBarManager Manager;
        readonly SubItemsCollection items;
        eDockSide dockSide = eDockSide.Top;
        int dockLine;
        bool visible = true;

        public Bar()
        {
            items = new SubItemsCollection(Strip.Items);
        }

        public Bar(string text) : this()
        {
            Text = text;
        }

        public string Name
        {
            get { return Strip.Name; }
            set { Strip.Name = value; }
        }

        public string Text
        {
            get { return Strip.Text; }
            set { Strip.Text = value; }
        }

        public SubItemsCollection Items { get { return items; } }

        /// <summary>The row (or column) of the dock site the bar is in; 0 is the outermost.</summary>
        public int DockLine
        {
            get { return dockLine; }
            set { dockLine = value; Rearrange(); }
        }

        public eDockSide DockSide
        {
            get { return dockSide; }
            set { dockSide = value; Rearrange(); }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; Strip.Visible = value; Rearrange(); }
        }

        void Rearrange()
        {
            if (Manager != null)
                Manager.Arrange();
        }
    }

    /// <summary>The items of a bar or of a menu item, in order.</summary>
    public class SubItemsCollection
    {
        readonly ToolStripItemCollection shownIn;
        readonly List<BaseItem> list = new List<BaseItem>();

        /// <summary>Items shown in those Windows Forms items; with null, items only listed.</summary>
        internal SubItemsCollection(ToolStripItemCollection shownIn)
        {
            this.shownIn = shownIn;
        }

        public int Count { get { return list.Count; } }

        public BaseItem this[int index] { get { return list[index]; } }

        /// <summary>The item of that name, or null.</summary>
        public BaseItem this[string name] { get { return list.FirstOrDefault(i => i.Name == name); } }

        public int Add(BaseItem item)
        {
            list.Add(item);
            if (shownIn != null)
                shownIn.Add(item.Item);
            return list.Count - 1;
        }
    }
}
