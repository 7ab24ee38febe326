// Stand-in for DevExpress.XtraEditors.Controls.EditorButton and EditorButtonCollection: the buttons at
// the right of a button edit. The editor shows one Windows Forms button for each (the Combo kind is the
// drop-down arrow of a combo box) and raises ButtonClick with it.
using System;
using System.Collections;
using System.Drawing;

namespace DevExpress.XtraEditors.Controls
{
    public class EditorButton
    {
        internal EditorButtonCollection Collection;

        public EditorButton() : this(ButtonPredefines.Ellipsis) { }

        public EditorButton(ButtonPredefines kind)
        {
            Kind = kind;
            Visible = true;
            Enabled = true;
        }

        public EditorButton(object tag, ButtonPredefines kind) : this(kind)
        {
            Tag = tag;
        }

        public ButtonPredefines Kind { get; set; }
        public object Tag { get; set; }
        public string Caption { get; set; }
        public Image Image { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }

        /// <summary>Position in its collection, -1 when in none.</summary>
        public int Index { get { return Collection == null ? -1 : Collection.IndexOf(this); } }

        /// <summary>The text that the Windows Forms button shows for this kind.</summary>
        internal string DisplayText
        {
            get
            {
                if (!string.IsNullOrEmpty(Caption)) return Caption;
                switch (Kind)
                {
                    case ButtonPredefines.Ellipsis: return "...";
                    case ButtonPredefines.Plus: return "+";
                    case ButtonPredefines.Minus: return "-";
                    case ButtonPredefines.Delete: return "x";
                    case ButtonPredefines.Close: return "x";
                    case ButtonPredefines.OK: return "OK";
                    case ButtonPredefines.Left: return "<";
                    case ButtonPredefines.Right: return ">";
                    case ButtonPredefines.Up: return "^";
                    case ButtonPredefines.Down:
                    case ButtonPredefines.Combo: return "v";
                    default: return "";
                }
            }
        }
    }

    public class EditorButtonCollection : CollectionBase
    {
        public event EventHandler CollectionChanged;

        public EditorButton this[int index] { get { return (EditorButton)List[index]; } }

        public int Add(EditorButton button) { return List.Add(button); }

        public void AddRange(EditorButton[] buttons)
        {
            foreach (EditorButton button in buttons) List.Add(button);
        }

        public int IndexOf(EditorButton button) { return List.IndexOf(button); }

        public void Assign(EditorButtonCollection source)
        {
            Clear();
            foreach (EditorButton b in source)
                Add(new EditorButton(b.Tag, b.Kind) { Caption = b.Caption, Image = b.Image, Visible = b.Visible, Enabled = b.Enabled });
        }

        protected override void OnInsertComplete(int index, object value) { ((EditorButton)value).Collection = this; Fire(); }
        protected override void OnRemoveComplete(int index, object value) { ((EditorButton)value).Collection = null; Fire(); }
        protected override void OnClearComplete() { Fire(); }

        private void Fire()
        {
            if (CollectionChanged != null) CollectionChanged(this, EventArgs.Empty);
        }
    }
}
