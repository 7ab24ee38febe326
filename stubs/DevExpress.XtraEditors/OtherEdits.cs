// Stand-ins for DevExpress.XtraEditors editors over their Windows Forms controls: DateEdit over
// DateTimePicker, SpinEdit over NumericUpDown, CheckEdit over CheckBox, RadioGroup over RadioButtons,
// PictureEdit over PictureBox, ProgressBarControl over ProgressBar and PopupContainerEdit, a button edit
// that drops down its PopupContainerControl.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public class DateEdit : BaseEdit
    {
        public DateEdit() : base(new RepositoryItemDateEdit())
        {
            DateTimePicker picker = new DateTimePicker { Format = DateTimePickerFormat.Short };
            picker.ValueChanged += delegate { NotifyInnerValueChanged(); };
            Inner = picker;
            ApplyProperties();
        }

        public new RepositoryItemDateEdit Properties { get { return (RepositoryItemDateEdit)base.Properties; } }

        private DateTimePicker Picker { get { return (DateTimePicker)Inner; } }

        public DateTime DateTime
        {
            get { return EditValue is DateTime ? (DateTime)EditValue : DateTime.MinValue; }
            set { EditValue = value; }
        }

        protected override void ShowEditValue(object value)
        {
            // A value that is not a DateTime, null included, leaves the picker on its last date in
            // this stub, where DevExpress DateEdit shows an empty box.
            if (!(value is DateTime)) return;
            DateTime d = (DateTime)value;
            if (d < Picker.MinDate) d = Picker.MinDate;
            if (d > Picker.MaxDate) d = Picker.MaxDate;
            Picker.Value = d;
        }

        protected override object ReadInnerValue() { return Picker.Value; }

        public override string GetDisplayText(object value)
        {
            return value is DateTime ? ((DateTime)value).ToShortDateString() : base.GetDisplayText(value);
        }
    }

    public class SpinEdit : BaseEdit
    {
        public SpinEdit() : base(new RepositoryItemSpinEdit())
        {
            NumericUpDown spin = new NumericUpDown();
            spin.ValueChanged += delegate { NotifyInnerValueChanged(); };
            Inner = spin;
            ApplyProperties();
            EditValue = 0m;
        }

        public new RepositoryItemSpinEdit Properties { get { return (RepositoryItemSpinEdit)base.Properties; } }

        private NumericUpDown Spin { get { return (NumericUpDown)Inner; } }

        public decimal Value
        {
            get { return EditValue == null || EditValue == DBNull.Value ? 0m : Convert.ToDecimal(EditValue, CultureInfo.CurrentCulture); }
            set { EditValue = value; }
        }

        protected override void ShowEditValue(object value)
        {
            if (value == null || value == DBNull.Value) { Spin.Text = ""; return; }
            decimal d = Convert.ToDecimal(value, CultureInfo.CurrentCulture);
            Spin.Value = Math.Max(Spin.Minimum, Math.Min(Spin.Maximum, d));
        }

        protected override object ReadInnerValue() { return Spin.Value; }

        protected internal override void ApplyProperties()
        {
            NumericUpDown spin = Inner as NumericUpDown;
            if (spin != null)
            {
                // With both limits at zero this stub bounds the spin to plus or minus one billion,
                // since NumericUpDown needs bounds, while a DevExpress SpinEdit applies no limit
                // then.
                bool limited = Properties.MinValue != 0 || Properties.MaxValue != 0;
                spin.Minimum = limited ? Properties.MinValue : -1000000000m;
                spin.Maximum = limited ? Properties.MaxValue : 1000000000m;
                spin.Increment = Properties.Increment;
                spin.DecimalPlaces = Properties.IsFloatValue ? DecimalPlacesOf(Properties.Mask.EditMask, 2) : 0;
                spin.ReadOnly = Properties.ReadOnly;
            }
            base.ApplyProperties();
        }

        /// <summary>The digits that a numeric mask such as "N00" or "n2" asks for.</summary>
        private static int DecimalPlacesOf(string mask, int fallback)
        {
            if (string.IsNullOrEmpty(mask) || char.ToUpperInvariant(mask[0]) != 'N') return fallback;
            string digits = mask.Substring(1);
            int n;
            return digits.Length == 0 ? fallback : int.TryParse(digits, out n) ? Math.Min(n, 10) : fallback;
        }
    }

    public class CheckEdit : BaseEdit
    {
        public event EventHandler CheckedChanged;

        public CheckEdit() : base(new RepositoryItemCheckEdit())
        {
            CheckBox check = new CheckBox();
            check.CheckedChanged += delegate { NotifyInnerValueChanged(); };
            Inner = check;
            ApplyProperties();
            EditValue = false;
        }

        public new RepositoryItemCheckEdit Properties { get { return (RepositoryItemCheckEdit)base.Properties; } }

        private CheckBox Check { get { return (CheckBox)Inner; } }

        public bool Checked
        {
            get { return EditValue is bool && (bool)EditValue; }
            set { EditValue = value; }
        }

        protected override void ShowEditValue(object value) { Check.Checked = value is bool && (bool)value; }

        protected override object ReadInnerValue() { return Check.Checked; }

        protected internal override void ApplyProperties()
        {
            CheckBox check = Inner as CheckBox;
            if (check != null)
            {
                check.Text = Properties.Caption;
                check.AutoCheck = !Properties.ReadOnly;
            }
            base.ApplyProperties();
        }

        protected override void OnEditValueChanged(EventArgs e)
        {
            base.OnEditValueChanged(e);
            if (CheckedChanged != null) CheckedChanged(this, e);
            Properties.RaiseCheckedChanged(e);
        }
    }

    public class RadioGroup : BaseEdit
    {
        public event EventHandler SelectedIndexChanged;

        public RadioGroup() : base(new RepositoryItemRadioGroup())
        {
            Inner = new Panel();
            ApplyProperties();
        }

        public new RepositoryItemRadioGroup Properties { get { return (RepositoryItemRadioGroup)base.Properties; } }

        public int SelectedIndex
        {
            get
            {
                for (int i = 0; i < Properties.Items.Count; i++)
                    if (Equals(Properties.Items[i].Value, EditValue)) return i;
                return -1;
            }
            set { EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value].Value : null; }
        }

        protected override void ShowEditValue(object value)
        {
            int selected = SelectedIndex;
            for (int i = 0; i < Inner.Controls.Count; i++) ((RadioButton)Inner.Controls[i]).Checked = i == selected;
        }

        protected internal override void ApplyProperties()
        {
            if (Inner == null) return;
            Inner.SuspendLayout();
            Inner.Controls.Clear();
            int n = Math.Max(1, Properties.Items.Count);
            for (int i = 0; i < Properties.Items.Count; i++)
            {
                RadioGroupItem item = Properties.Items[i];
                RadioButton button = new RadioButton { Text = item.Description, AutoCheck = false };
                button.SetBounds(4, 2 + i * Math.Max(1, (Height - 4) / n), Math.Max(10, Width - 8), Math.Max(17, (Height - 4) / n));
                button.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                int index = i;
                button.Click += delegate
                {
                    if (Properties.ReadOnly) return;
                    SetEditValue(Properties.Items[index].Value, true);
                    if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
                };
                Inner.Controls.Add(button);
            }
            Inner.ResumeLayout();
            base.ApplyProperties();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (Inner != null && Inner.Controls.Count > 0 && Inner.Controls[0].Height * Inner.Controls.Count < Height / 2) ApplyProperties();
        }
    }

    public class PictureEdit : BaseEdit
    {
        public PictureEdit() : base(new RepositoryItemPictureEdit())
        {
            Inner = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        }

        public Image Image
        {
            get { return EditValue as Image; }
            set { EditValue = value; }
        }

        protected override void ShowEditValue(object value) { ((PictureBox)Inner).Image = value as Image; }
    }

    public class ProgressBarControl : BaseEdit
    {
        public ProgressBarControl() : base(new RepositoryItemProgressBar())
        {
            Inner = new ProgressBar();
            ApplyProperties();
            EditValue = 0;
        }

        public new RepositoryItemProgressBar Properties { get { return (RepositoryItemProgressBar)base.Properties; } }

        private ProgressBar Bar { get { return (ProgressBar)Inner; } }

        public int Position
        {
            get { return EditValue == null ? 0 : Convert.ToInt32(EditValue, CultureInfo.InvariantCulture); }
            set { EditValue = Math.Max(Properties.Minimum, Math.Min(Properties.Maximum, value)); }
        }

        public void PerformStep() { Position = Position + Properties.Step; }

        protected override void ShowEditValue(object value)
        {
            int v = value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            Bar.Value = Math.Max(Bar.Minimum, Math.Min(Bar.Maximum, v));
        }

        protected internal override void ApplyProperties()
        {
            ProgressBar bar = Inner as ProgressBar;
            if (bar != null)
            {
                bar.Minimum = Math.Min(Properties.Minimum, Properties.Maximum);
                bar.Maximum = Properties.Maximum;
                bar.Step = Properties.Step;
            }
            base.ApplyProperties();
        }
    }

    public class PopupContainerEdit : ButtonEdit
    {
        private ToolStripDropDown dropDown;

        public event CancelEventHandler QueryPopUp;

        public PopupContainerEdit() : base(new RepositoryItemPopupContainerEdit()) { }

        public new RepositoryItemPopupContainerEdit Properties { get { return (RepositoryItemPopupContainerEdit)base.Properties; } }

        /// <summary>The popup container of this editor.</summary>
        public PopupContainerControl GetContainerControl() { return Properties.PopupControl; }

        public bool IsPopupOpen { get { return dropDown != null && dropDown.Visible; } }

        protected override void OnButtonClick(ButtonPressedEventArgs e)
        {
            base.OnButtonClick(e);
            // Only a Combo-kind button opens the popup in this stub and
            // Properties.ActionButtonIndex is never read, while DevExpress opens it from the
            // button at that index.
            if (e.Button.Kind == ButtonPredefines.Combo) ShowPopup();
        }

        /// <summary>Asks QueryPopUp, then drops the popup container down under the editor.</summary>
        public void ShowPopup()
        {
            PopupContainerControl popup = Properties.PopupControl;
            if (popup == null) return;
            CancelEventArgs e = new CancelEventArgs();
            if (QueryPopUp != null) QueryPopUp(this, e);
            if (!e.Cancel) Properties.RaiseQueryPopUp(e);
            if (e.Cancel) return;
            ClosePopup();
            popup.OwnerEdit = this;
            if (popup.Width < Width) popup.Width = Width;
            // The host keeps the container's own location (its place in the designer) on Mono.
            popup.Location = Point.Empty;
            ToolStripControlHost host = new ToolStripControlHost(popup) { AutoSize = false, Size = popup.Size, Margin = Padding.Empty, Padding = Padding.Empty };
            dropDown = new ToolStripDropDown { Padding = Padding.Empty };
            dropDown.Items.Add(host);
            popup.Visible = true;
            dropDown.Show(this, new Point(0, Height));
        }

        public void ClosePopup()
        {
            if (dropDown == null) return;
            ToolStripDropDown d = dropDown;
            dropDown = null;
            d.Close();
        }
    }
}
