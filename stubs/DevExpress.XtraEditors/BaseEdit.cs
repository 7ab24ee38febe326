// Stand-in for DevExpress.XtraEditors.BaseEdit: an editor control that holds a Windows Forms control
// (Inner, docked to fill it) and an edit value. EditValue is the editor's value; setting it raises
// EditValueChanging (which may cancel) and EditValueChanged, on the editor and on its Properties, and
// shows it in the inner control. Typing in the inner control sets EditValue the same way.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public abstract class BaseEdit : Control
    {
        private readonly RepositoryItem properties;
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();
        private object editValue;
        private Control inner;
        private int showingValue;

        public event EventHandler EditValueChanged;
        public event ChangingEventHandler EditValueChanging;

        protected BaseEdit(RepositoryItem properties)
        {
            this.properties = properties;
            properties.OwnerEdit = this;
        }

        /// <summary>The settings of this editor.</summary>
        public RepositoryItem Properties { get { return properties; } }

        public UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }

        /// <summary>The Windows Forms control that shows and edits the value.</summary>
        protected Control Inner
        {
            get { return inner; }
            set
            {
                inner = value;
                inner.Dock = DockStyle.Fill;
                inner.TextChanged += delegate { if (showingValue == 0) OnInnerValueChanged(); OnTextChanged(EventArgs.Empty); };
                inner.Click += delegate { OnClick(EventArgs.Empty); };
                inner.DoubleClick += delegate { OnDoubleClick(EventArgs.Empty); };
                inner.KeyDown += delegate (object s, KeyEventArgs e) { OnKeyDown(e); };
                inner.KeyPress += delegate (object s, KeyPressEventArgs e) { OnKeyPress(e); };
                inner.LostFocus += delegate { OnLostFocus(EventArgs.Empty); };
                inner.GotFocus += delegate { OnGotFocus(EventArgs.Empty); };
                Controls.Add(inner);
            }
        }

        [Bindable(true)]
        public virtual object EditValue
        {
            get { return editValue; }
            set { SetEditValue(value, true); }
        }

        public override string Text
        {
            get { return inner != null ? inner.Text : base.Text; }
            set
            {
                if (inner != null) inner.Text = value;
                else base.Text = value;
            }
        }

        /// <summary>Sets the value; when show is set, the inner control is updated to show it.</summary>
        protected bool SetEditValue(object value, bool show)
        {
            if (Equals(editValue, value))
            {
                if (show) ShowValue();
                return true;
            }
            ChangingEventArgs changing = new ChangingEventArgs(editValue, value);
            OnEditValueChanging(changing);
            if (changing.Cancel)
            {
                ShowValue();
                return false;
            }
            editValue = changing.NewValue;
            if (show || !Equals(changing.NewValue, value)) ShowValue();
            OnEditValueChanged(EventArgs.Empty);
            return true;
        }

        private void ShowValue()
        {
            showingValue++;
            try
            {
                ShowEditValue(editValue);
            }
            finally
            {
                showingValue--;
            }
        }

        /// <summary>Whether the inner control is being set from the value (and its change events are not the user's).</summary>
        protected bool IsShowingValue { get { return showingValue > 0; } }

        /// <summary>Shows the value in the inner control.</summary>
        protected abstract void ShowEditValue(object value);

        /// <summary>The user changed the inner control: takes its value.</summary>
        protected virtual void OnInnerValueChanged()
        {
            SetEditValue(ReadInnerValue(), false);
        }

        /// <summary>The value that the inner control holds.</summary>
        protected virtual object ReadInnerValue() { return inner == null ? null : inner.Text; }

        protected void NotifyInnerValueChanged()
        {
            if (showingValue == 0) OnInnerValueChanged();
        }

        protected virtual void OnEditValueChanging(ChangingEventArgs e)
        {
            if (EditValueChanging != null) EditValueChanging(this, e);
            if (!e.Cancel) properties.RaiseEditValueChanging(e);
        }

        protected virtual void OnEditValueChanged(EventArgs e)
        {
            if (EditValueChanged != null) EditValueChanged(this, e);
            properties.RaiseEditValueChanged(e);
        }

        /// <summary>Applies the Properties to the inner control.</summary>
        protected internal virtual void ApplyProperties()
        {
            if (inner == null) return;
            inner.Enabled = properties.Enabled;
            if (properties.Appearance.Options.UseBackColor && !properties.Appearance.BackColor.IsEmpty)
                inner.BackColor = properties.Appearance.BackColor;
            ShowValue();
        }

        /// <summary>The text of the value, as the editor shows it.</summary>
        public virtual string GetDisplayText(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (inner != null && !inner.Focused && inner.CanFocus) inner.Focus();
        }

        protected override Size DefaultSize { get { return new Size(100, 20); } }
    }
}
