// Stand-ins for the DevExpress.XtraEditors containers and plain controls over their Windows Forms
// counterparts: XtraForm over Form, XtraUserControl over UserControl, PanelControl over Panel,
// GroupControl over GroupBox, PopupContainerControl (the panel a PopupContainerEdit drops down),
// SplitContainerControl over SplitContainer, SimpleButton over Button, LabelControl over Label and
// CheckedListBoxControl over CheckedListBox.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

    public enum SplitFixedPanel { None, Panel1, Panel2 }

    /// <summary>
    /// The look-and-feel objects in these controls are kept but never applied, so each control
    /// draws as its Windows Forms base whatever skin or style is set, unlike DevExpress.
    /// </summary>
    public class XtraForm : Form
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }
    }

    public class XtraUserControl : UserControl
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }
    }

    public class PanelControl : Panel, ISupportInitialize
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        private readonly AppearanceObject appearance = new AppearanceObject();
        private BorderStyles borderStyle;

        public PanelControl()
        {
            appearance.Changed += delegate { appearance.ApplyTo(this); };
            base.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        }

        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }
        public AppearanceObject Appearance { get { return appearance; } }

        public new BorderStyles BorderStyle
        {
            get { return borderStyle; }
            set
            {
                borderStyle = value;
                base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None
                    : value == BorderStyles.Simple || value == BorderStyles.Flat || value == BorderStyles.UltraFlat
                        ? System.Windows.Forms.BorderStyle.FixedSingle : System.Windows.Forms.BorderStyle.Fixed3D;
            }
        }

        /// <summary>
        /// BeginInit and EndInit do nothing in these stubs, so a change made between them applies
        /// at once instead of waiting for EndInit.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class PopupContainerControl : PanelControl
    {
        /// <summary>The editor that dropped this container down last.</summary>
        public PopupContainerEdit OwnerEdit { get; internal set; }
    }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        private readonly AppearanceObject appearanceCaption = new AppearanceObject();

        public GroupControl()
        {
            // The caption appearance only invalidates the box; GroupBox still draws the caption
            // with the control's own Font and colours, so a font or colour set here is not shown,
            // unlike DevExpress.
            appearanceCaption.Changed += delegate { if (appearanceCaption.Options.UseFont && appearanceCaption.Font != null) Invalidate(); };
        }

        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }
        public AppearanceObject AppearanceCaption { get { return appearanceCaption; } }
        /// <summary>
        /// CaptionLocation is stored but not used; GroupBox always draws the caption along the top.
        /// </summary>
        public Locations CaptionLocation { get; set; }

        public void BeginInit() { }
        public void EndInit() { }
    }

    public class SplitContainerControl : SplitContainer, ISupportInitialize
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        private SplitFixedPanel fixedPanel = SplitFixedPanel.Panel1;

        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }

        public new SplitFixedPanel FixedPanel
        {
            get { return fixedPanel; }
            set
            {
                fixedPanel = value;
                base.FixedPanel = value == SplitFixedPanel.Panel1 ? System.Windows.Forms.FixedPanel.Panel1
                    : value == SplitFixedPanel.Panel2 ? System.Windows.Forms.FixedPanel.Panel2 : System.Windows.Forms.FixedPanel.None;
            }
        }

        /// <summary>The size of the fixed panel (Panel1 when none is fixed).</summary>
        public int SplitterPosition
        {
            get { return fixedPanel == SplitFixedPanel.Panel2 ? Math.Max(0, (Orientation == Orientation.Vertical ? Width : Height) - SplitterDistance - SplitterWidth) : SplitterDistance; }
            set
            {
                int total = Orientation == Orientation.Vertical ? Width : Height;
                int distance = fixedPanel == SplitFixedPanel.Panel2 ? total - value - SplitterWidth : value;
                if (distance >= Panel1MinSize && distance <= total - Panel2MinSize - SplitterWidth) SplitterDistance = distance;
            }
        }

        /// <summary>True when the panels lie side by side.</summary>
        public bool Horizontal
        {
            get { return Orientation == Orientation.Vertical; }
            set { Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
        }

        public void BeginInit() { }
        public void EndInit() { }
    }

    public class SimpleButton : Button
    {
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        private readonly AppearanceObject appearance = new AppearanceObject();
        private BorderStyles buttonStyle;

        public SimpleButton()
        {
            appearance.Changed += delegate { appearance.ApplyTo(this); };
        }

        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }
        public AppearanceObject Appearance { get { return appearance; } }

        public BorderStyles ButtonStyle
        {
            get { return buttonStyle; }
            set
            {
                buttonStyle = value;
                FlatStyle = value == BorderStyles.HotFlat || value == BorderStyles.Flat || value == BorderStyles.UltraFlat ? FlatStyle.Flat
                    : value == BorderStyles.NoBorder ? FlatStyle.Popup : FlatStyle.Standard;
            }
        }
    }

    public class LabelControl : Label
    {
        private readonly AppearanceObject appearance = new AppearanceObject();
        private LabelAutoSizeMode autoSizeMode = LabelAutoSizeMode.Default;

        public LabelControl()
        {
            AutoSize = true;
            appearance.Changed += delegate { ApplyAppearance(); };
        }

        public AppearanceObject Appearance { get { return appearance; } }

        /// <summary>Default/Horizontal grow with the text; Vertical keeps the width and wraps; None keeps the size.</summary>
        public LabelAutoSizeMode AutoSizeMode
        {
            get { return autoSizeMode; }
            set
            {
                autoSizeMode = value;
                AutoSize = value == LabelAutoSizeMode.Default || value == LabelAutoSizeMode.Horizontal;
                FitHeight();
            }
        }

        private void ApplyAppearance()
        {
            appearance.ApplyTo(this);
            TextAlign = appearance.GetContentAlignment(ContentAlignment.TopLeft);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            FitHeight();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitHeight();
        }

        private void FitHeight()
        {
            if (autoSizeMode != LabelAutoSizeMode.Vertical || Width <= 0) return;
            int height = TextRenderer.MeasureText(Text, Font, new Size(Width, int.MaxValue), TextFormatFlags.WordBreak).Height + Padding.Vertical;
            if (height != Height) Height = height;
        }
    }

    public class CheckedListBoxControl : CheckedListBox, ISupportInitialize
    {
        private readonly CheckedListBoxItemCollection items = new CheckedListBoxItemCollection();
        private bool syncing;

        public new event Controls.ItemCheckEventHandler ItemCheck;

        public CheckedListBoxControl()
        {
            items.CollectionChanged += delegate { SyncItems(); };
        }

        public new CheckedListBoxItemCollection Items { get { return items; } }

        /// <summary>The checked items, in list order.</summary>
        public new System.Collections.Generic.List<CheckedListBoxItem> CheckedItems
        {
            get
            {
                System.Collections.Generic.List<CheckedListBoxItem> result = new System.Collections.Generic.List<CheckedListBoxItem>();
                foreach (CheckedListBoxItem item in items)
                    if (item.CheckState == CheckState.Checked) result.Add(item);
                return result;
            }
        }

        private void SyncItems()
        {
            syncing = true;
            try
            {
                BeginUpdate();
                base.Items.Clear();
                foreach (CheckedListBoxItem item in items)
                {
                    item.CheckStateChanged -= Item_CheckStateChanged;
                    item.CheckStateChanged += Item_CheckStateChanged;
                    base.Items.Add(item, item.CheckState);
                }
                EndUpdate();
            }
            finally
            {
                syncing = false;
            }
        }

        private void Item_CheckStateChanged(object sender, EventArgs e)
        {
            int index = items.IndexOf(sender);
            if (index < 0 || syncing) return;
            CheckedListBoxItem item = (CheckedListBoxItem)sender;
            if (GetItemCheckState(index) != item.CheckState)
            {
                syncing = true;
                try { SetItemCheckState(index, item.CheckState); }
                finally { syncing = false; }
            }
            if (ItemCheck != null) ItemCheck(this, new Controls.ItemCheckEventArgs(index, item.CheckState));
        }

        protected override void OnItemCheck(System.Windows.Forms.ItemCheckEventArgs ice)
        {
            base.OnItemCheck(ice);
            if (syncing || ice.Index < 0 || ice.Index >= items.Count) return;
            // The list box changes its state after this call; the item takes the new state first.
            items[ice.Index].CheckState = ice.NewValue;
        }

        public void BeginInit() { }
        public void EndInit() { }
    }
}
