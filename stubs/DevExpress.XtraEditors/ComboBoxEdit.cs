// Stand-in for DevExpress.XtraEditors.ComboBoxEdit and ImageComboBoxEdit over ComboBox: the list shows
// Properties.Items; EditValue is the chosen item (for the image combo box, the chosen item's Value) or the
// typed text. TextEditStyle Standard lets text be typed, the others choose from the list only. Opening
// the list raises ButtonClick with the Combo button; other buttons show at the right.
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public class ComboBoxEdit : ButtonEdit
    {
        public event EventHandler SelectedIndexChanged;

        public ComboBoxEdit() : this(new RepositoryItemComboBox()) { }

        protected ComboBoxEdit(RepositoryItemComboBox properties) : base(properties) { }

        public new RepositoryItemComboBox Properties { get { return (RepositoryItemComboBox)base.Properties; } }

        protected ComboBox ComboBox { get { return (ComboBox)Inner; } }

        protected override Control CreateInnerControl()
        {
            ComboBox combo = new ComboBox();
            combo.SelectedIndexChanged += delegate
            {
                if (IsShowingValue) return;
                NotifyInnerValueChanged();
                OnSelectedIndexChanged(EventArgs.Empty);
            };
            combo.DropDown += delegate
            {
                foreach (EditorButton button in Properties.Buttons)
                    if (button.Kind == ButtonPredefines.Combo) { OnButtonClick(new ButtonPressedEventArgs(button)); break; }
            };
            return combo;
        }

        protected override bool ShowsButton(EditorButton button)
        {
            return button.Visible && button.Kind != ButtonPredefines.Combo;
        }

        public int SelectedIndex
        {
            get { return ComboBox.SelectedIndex; }
            set { EditValue = value >= 0 && value < Properties.Items.Count ? ValueOf(Properties.Items[value]) : null; }
        }

        public object SelectedItem
        {
            get { int i = ComboBox.SelectedIndex; return i >= 0 && i < Properties.Items.Count ? Properties.Items[i] : null; }
            set { SelectedIndex = Properties.Items.IndexOf(value); }
        }

        /// <summary>The edit value that an item stands for.</summary>
        protected virtual object ValueOf(object item) { return item; }

        protected int IndexOfValue(object value)
        {
            for (int i = 0; i < Properties.Items.Count; i++)
                if (Equals(ValueOf(Properties.Items[i]), value)) return i;
            return -1;
        }

        protected override void ShowEditValue(object value)
        {
            int index = IndexOfValue(value);
            ComboBox.SelectedIndex = index;
            if (index < 0 && ComboBox.DropDownStyle != ComboBoxStyle.DropDownList) ComboBox.Text = GetDisplayText(value);
        }

        protected override object ReadInnerValue()
        {
            int index = ComboBox.SelectedIndex;
            if (index >= 0 && index < Properties.Items.Count) return ValueOf(Properties.Items[index]);
            return ComboBox.DropDownStyle == ComboBoxStyle.DropDownList ? null : ComboBox.Text;
        }

        protected internal override void ApplyProperties()
        {
            ComboBox combo = Inner as ComboBox;
            if (combo != null)
            {
                // HideTextEditor is handled like DisableTextEditor here, so the chosen item's text
                // still shows in a list-only box, whereas in DevExpress HideTextEditor hides the
                // text area and leaves only the buttons.
                combo.DropDownStyle = Properties.TextEditStyle == TextEditStyles.Standard && !Properties.ReadOnly
                    ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
                combo.FlatStyle = Properties.BorderStyle == BorderStyles.NoBorder ? FlatStyle.Flat : FlatStyle.Standard;
                bool same = combo.Items.Count == Properties.Items.Count;
                for (int i = 0; same && i < combo.Items.Count; i++) same = combo.Items[i] == Properties.Items[i];
                if (!same)
                {
                    combo.BeginUpdate();
                    combo.Items.Clear();
                    foreach (object item in Properties.Items) combo.Items.Add(item);
                    combo.EndUpdate();
                }
            }
            base.ApplyProperties();
        }

        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            if (SelectedIndexChanged != null) SelectedIndexChanged(this, e);
            Properties.RaiseSelectedIndexChanged(e);
        }

        public void ShowPopup() { ComboBox.DroppedDown = true; }
        public void ClosePopup() { ComboBox.DroppedDown = false; }
    }

    public class ImageComboBoxEdit : ComboBoxEdit
    {
        public event EventHandler SelectedValueChanged;

        public ImageComboBoxEdit() : base(new RepositoryItemImageComboBox()) { }

        public new RepositoryItemImageComboBox Properties { get { return (RepositoryItemImageComboBox)base.Properties; } }

        protected override object ValueOf(object item)
        {
            ImageComboBoxItem imageItem = item as ImageComboBoxItem;
            return imageItem != null ? imageItem.Value : item;
        }

        public override string GetDisplayText(object value)
        {
            ImageComboBoxItem item = Properties.Items.GetItem(value);
            return item != null ? item.Description : base.GetDisplayText(value);
        }

        protected override void OnEditValueChanged(EventArgs e)
        {
            base.OnEditValueChanged(e);
            if (SelectedValueChanged != null) SelectedValueChanged(this, e);
        }
    }
}
