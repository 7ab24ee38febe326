// Stand-in for DevExpress.XtraEditors.TextEdit, MemoEdit and ButtonEdit over TextBox: the value is the
// text (formatted through Properties.DisplayFormat when it is not a string). ButtonEdit shows one
// Windows Forms button for each of Properties.Buttons at its right and raises ButtonClick with it.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public class TextEdit : BaseEdit
    {
        public TextEdit() : this(new RepositoryItemTextEdit()) { }

        protected TextEdit(RepositoryItemTextEdit properties) : base(properties)
        {
            Inner = CreateInnerControl();
            ApplyProperties();
        }

        public new RepositoryItemTextEdit Properties { get { return (RepositoryItemTextEdit)base.Properties; } }

        protected virtual Control CreateInnerControl() { return new TextBox(); }

        /// <summary>The inner text box, or null where the editor holds another control.</summary>
        protected TextBox TextBox { get { return Inner as TextBox; } }

        protected override void ShowEditValue(object value)
        {
            Inner.Text = GetDisplayText(value);
        }

        public override string GetDisplayText(object value)
        {
            if (value is string) return (string)value;
            if (value == null || value == DBNull.Value) return Properties.NullText ?? "";
            return Properties.DisplayFormat.GetDisplayText(value);
        }

        protected internal override void ApplyProperties()
        {
            base.ApplyProperties();
            if (TextBox == null) return;
            TextBox.PasswordChar = Properties.PasswordChar;
            TextBox.ReadOnly = Properties.ReadOnly;
            // A MaxLength of 0, which the library reads as no limit, becomes 32767 here, the
            // TextBox default limit.
            TextBox.MaxLength = Properties.MaxLength > 0 ? Properties.MaxLength : 32767;
            // Every style but NoBorder maps to a 3D border here, while the library draws each of
            // its border styles differently.
            TextBox.BorderStyle = Properties.BorderStyle == BorderStyles.NoBorder ? BorderStyle.None : BorderStyle.Fixed3D;
        }

        public void SelectAll()
        {
            if (TextBox != null) TextBox.SelectAll();
        }
    }

    public class MemoEdit : TextEdit
    {
        /// <summary>
        /// In the library, MemoEdit's Properties are a RepositoryItemMemoEdit; this stub gives it
        /// the memo-ex item instead.
        /// </summary>
        public MemoEdit() : base(new RepositoryItemMemoExEdit()) { }

        protected override Control CreateInnerControl()
        {
            return new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        }

        protected override Size DefaultSize { get { return new Size(100, 96); } }
    }

    public class ButtonEdit : TextEdit
    {
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel();

        public event ButtonPressedEventHandler ButtonClick;

        public ButtonEdit() : this(new RepositoryItemButtonEdit()) { }

        protected ButtonEdit(RepositoryItemButtonEdit properties) : base(properties)
        {
            InitButtonPanel();
        }

        public new RepositoryItemButtonEdit Properties { get { return (RepositoryItemButtonEdit)base.Properties; } }

        private void InitButtonPanel()
        {
            buttonPanel.Dock = DockStyle.Right;
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonPanel.WrapContents = false;
            buttonPanel.Margin = Padding.Empty;
            buttonPanel.Padding = Padding.Empty;
            Controls.Add(buttonPanel);
            buttonPanel.SendToBack();
            ApplyProperties();
        }

        /// <summary>Whether a button of this kind is shown as a Windows Forms button (combo boxes draw their own arrow).</summary>
        protected virtual bool ShowsButton(EditorButton button) { return button.Visible; }

        protected internal override void ApplyProperties()
        {
            base.ApplyProperties();
            if (buttonPanel == null) return;
            if (TextBox != null)
            {
                TextBox.ReadOnly = Properties.ReadOnly || Properties.TextEditStyle != TextEditStyles.Standard;
                TextBox.Visible = Properties.TextEditStyle != TextEditStyles.HideTextEditor;
            }
            buttonPanel.Controls.Clear();
            foreach (EditorButton editorButton in Properties.Buttons)
            {
                if (!ShowsButton(editorButton)) continue;
                EditorButton current = editorButton;
                // Each editor button is a separate Windows Forms Button, 20 pixels wide, in a
                // panel docked at the right. The library paints its buttons inside the editor.
                Button button = new Button();
                button.Text = current.Image == null ? current.DisplayText : "";
                button.Image = current.Image;
                button.Enabled = current.Enabled && Properties.Enabled;
                button.Margin = Padding.Empty;
                button.Size = new Size(20, Math.Max(Height, 16));
                button.TabStop = false;
                button.Click += delegate { PerformButtonClick(current); };
                buttonPanel.Controls.Add(button);
            }
        }

        /// <summary>Raises ButtonClick for a button, and Click, as a press of it does.</summary>
        public void PerformButtonClick(EditorButton button)
        {
            OnButtonClick(new ButtonPressedEventArgs(button));
            OnClick(EventArgs.Empty);
        }

        protected virtual void OnButtonClick(ButtonPressedEventArgs e)
        {
            if (ButtonClick != null) ButtonClick(this, e);
            Properties.RaiseButtonClick(e);
        }
    }
}
