// Stand-in for the item types of DevExpress.XtraEditors.Controls: combo box, image combo box, radio group
// and checked list items, and the collections that the editors show. Each collection tells its editor
// when it changes, so the Windows Forms list follows.
using System;
using System.Collections;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>A list that raises CollectionChanged after every change.</summary>
    public class NotifyingItemCollection : CollectionBase
    {
        public event EventHandler CollectionChanged;

        public object this[int index] { get { return List[index]; } set { List[index] = value; } }

        public int Add(object item) { return List.Add(item); }

        public void AddRange(object[] items)
        {
            foreach (object item in items) InnerList.Add(item);
            OnChanged();
        }

        public int IndexOf(object item) { return List.IndexOf(item); }
        public bool Contains(object item) { return List.Contains(item); }
        public void Insert(int index, object item) { List.Insert(index, item); }
        public void Remove(object item) { List.Remove(item); }

        public void Assign(NotifyingItemCollection source)
        {
            InnerList.Clear();
            InnerList.AddRange(source.InnerList);
            OnChanged();
        }

        protected override void OnInsertComplete(int index, object value) { OnChanged(); }
        protected override void OnRemoveComplete(int index, object value) { OnChanged(); }
        protected override void OnSetComplete(int index, object oldValue, object newValue) { OnChanged(); }
        protected override void OnClearComplete() { OnChanged(); }

        protected void OnChanged()
        {
            if (CollectionChanged != null) CollectionChanged(this, EventArgs.Empty);
        }
    }

    public class ComboBoxItemCollection : NotifyingItemCollection
    {
    }

    /// <summary>An item whose Value is shown by its text.</summary>
    public class ComboBoxItem
    {
        public ComboBoxItem(object value) { Value = value; }
        public object Value { get; set; }
        public override string ToString() { return Value == null ? "" : Value.ToString(); }
    }

    public class ImageComboBoxItem : ComboBoxItem
    {
        public ImageComboBoxItem(string description, object value, int imageIndex) : base(value)
        {
            Description = description;
            ImageIndex = imageIndex;
        }

        public string Description { get; set; }
        public int ImageIndex { get; set; }
        public override string ToString() { return Description ?? base.ToString(); }
    }

    public class ImageComboBoxItemCollection : ComboBoxItemCollection
    {
        public new ImageComboBoxItem this[int index] { get { return (ImageComboBoxItem)List[index]; } }

        public void AddRange(ImageComboBoxItem[] items) { base.AddRange(items); }

        /// <summary>The item that holds value, or null.</summary>
        public ImageComboBoxItem GetItem(object value)
        {
            foreach (ImageComboBoxItem item in List)
                if (Equals(item.Value, value)) return item;
            return null;
        }
    }

    public class RadioGroupItem
    {
        public RadioGroupItem() { }

        public RadioGroupItem(object value, string description)
        {
            Value = value;
            Description = description;
        }

        public object Value { get; set; }
        public string Description { get; set; }
        public override string ToString() { return Description; }
    }

    public class RadioGroupItemCollection : NotifyingItemCollection
    {
        public new RadioGroupItem this[int index] { get { return (RadioGroupItem)List[index]; } }

        public void AddRange(RadioGroupItem[] items) { base.AddRange(items); }
    }

    public class CheckedListBoxItem
    {
        private CheckState checkState;
        internal event EventHandler CheckStateChanged;

        public CheckedListBoxItem(object value) : this(value, CheckState.Unchecked) { }

        public CheckedListBoxItem(object value, CheckState checkState)
        {
            Value = value;
            this.checkState = checkState;
        }

        public object Value { get; set; }

        public CheckState CheckState
        {
            get { return checkState; }
            set
            {
                if (checkState == value) return;
                checkState = value;
                if (CheckStateChanged != null) CheckStateChanged(this, EventArgs.Empty);
            }
        }

        public override string ToString() { return Value == null ? "" : Value.ToString(); }
    }

    public class CheckedListBoxItemCollection : NotifyingItemCollection
    {
        public new CheckedListBoxItem this[int index] { get { return (CheckedListBoxItem)List[index]; } }

        public int Add(CheckedListBoxItem item) { return base.Add(item); }

        public void AddRange(CheckedListBoxItem[] items) { base.AddRange(items); }
    }
}
