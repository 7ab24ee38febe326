// Stand-in for DevComponents.DotNetBar (outside UI library): the items of a bar, each over a
// Windows Forms ToolStripItem whose Click it raises as its own.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public abstract class BaseItem : Component
    {
        internal readonly ToolStripItem Item;

        protected BaseItem(ToolStripItem item, string name, string text)
        {
            Item = item;
            item.Name = name;
            item.Text = text;
            item.Click += delegate(object sender, EventArgs e) { OnClick(e); };
        }

        public string Name
        {
            get { return Item.Name; }
            set { Item.Name = value; }
        }

        public string Text
        {
            get { return Item.Text; }
            set { Item.Text = value; }
        }

        public event EventHandler Click;

        protected virtual void OnClick(EventArgs e)
        {
            EventHandler handler = Click;
            if (handler != null)
                handler(this, e);
        }
    }

    /// <summary>A button of a tool bar or an entry of a menu; with sub-items it opens a drop-down menu.</summary>
    public class ButtonItem : BaseItem
    {
        readonly SubItemsCollection subItems;

        public ButtonItem() : this("", "") { }
        public ButtonItem(string name) : this(name, "") { }

        public ButtonItem(string name, string text) : base(new ToolStripMenuItem(), name, text)
        {
            subItems = new SubItemsCollection(((ToolStripMenuItem)Item).DropDownItems);
        }

        public SubItemsCollection SubItems { get { return subItems; } }

        /// <summary>Shows the sub-items as a pop-up menu at a point of a control.</summary>
        internal void ShowPopup(Control control, System.Drawing.Point location)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)Item;
            if (!item.HasDropDownItems)
                return;
            // Mono's drop-down, shown for an item that stands on no bar, fails to paint through
            // its owner item: the menu is shown on its own, then given back to its item.
            ToolStripDropDown dropDown = item.DropDown;
            dropDown.OwnerItem = null;
            ToolStripDropDownClosedEventHandler closed = null;
            closed = delegate { dropDown.Closed -= closed; dropDown.OwnerItem = item; };
            dropDown.Closed += closed;
            dropDown.Show(control, location);
        }
    }

    /// <summary>A text shown on a bar, such as a status field.</summary>
    public class LabelItem : BaseItem
    {
        public LabelItem() : this("", "") { }
        public LabelItem(string name) : this(name, "") { }
        public LabelItem(string name, string text) : base(new ToolStripLabel(), name, text) { }
    }
}
