/*
 * A composite control for choosing a line thickness, with a numeric edit, a unit label and an
 * owner-drawn combo of preset widths that shows each width as a bar. Widths are kept in twips
 * (1440 per inch) inside the control: the edit shows the value in the current unit, the presets
 * store twips, and TwipsToUnit converts twips into the unit the data set expects. Changes in the
 * edit reselect the matching preset, and picking a preset rewrites the edit; the settingValue flag
 * stops the two from feeding back into each other. Values are pushed through the ControlSubscriber
 * at once, on focus loss, or on return, as ValueTransfer selects.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI {

    public class LineWidthPicker : UserControl, ISubscriberControl,
                                    IDisplayStateListener,
                                    IFloatValueSettable,
                                    IIntegerValueSettable,
                                    IPrimitiveValueSettable,
                                    IReadonlySettable {
        private static StringFormat stringFormat;
        private static readonly Brush blackBrush;

        private ControlSubscriber subscriber;
        private ValueTransfer valueTransfer = ValueTransfer.OnLeaveOrReturn;

        /// <summary>
        /// Preset tables, with widths in twips and the combo text beside them: 20 twips is 1 pt,
        /// and 57 is 1 mm rounded from 1440/25.4 ≈ 56.69.
        /// </summary>
        private static LineEntry[] PT_ENTRIES;
        private static LineEntry[] MM_ENTRIES;

        /// <summary>
        /// Each unit pairs its presets with a multiplier in twips per unit: 1440/72 = 20 for pt and
        /// 1440/25.4 ≈ 56.69 for mm.
        /// </summary>
        private static EditWidthUnit[] UNITS;
        private string m_DefaultUnit;
        private EditWidthUnit currentUnit;
        /// <summary>
        /// Widest preset label in pixels, set by setDefaultUnit; drawItem starts the bar after it
        /// in the drop-down list.
        /// </summary>
        private int textWidth;
        /// <summary>
        /// Re-entrancy guard, set while code changes the edit or the combo, so the change handlers
        /// don't answer each other's updates.
        /// </summary>
        private bool settingValue;
        private LengthUnit widthDataUnit;

        private AcceptEventHandler checkoutHandler;

        private System.Windows.Forms.ComboBox lineComboBox;
        private GaltaVan.UI.FormattedEdit widthEdit;
        private System.Windows.Forms.Label unitLabel;
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        public LineWidthPicker() {
            InitializeComponent();
            subscriber = new ControlSubscriber(this);
            lineComboBox.LostFocus  += new EventHandler(control_leave);
            widthEdit.LostFocus     += new EventHandler(control_leave);
            setDefaultUnit("pt");
        }

        static LineWidthPicker() {
            blackBrush = new SolidBrush(Color.Black);
            #pragma warning disable 414
            PT_ENTRIES = new LineEntry[] {
                new LineEntry( 0, "Hair"),
                new LineEntry( 5, "¼ pt"),
                new LineEntry( 10, "½ pt"),
                new LineEntry( 20, "1 pt"),
                new LineEntry( 40, "2 pt"),
                new LineEntry( 60, "3 pt"),
                new LineEntry( 80, "4 pt"),
                new LineEntry( 120, "6 pt"),
                new LineEntry( 160, "8 pt"),
                new LineEntry( 200, "10 pt"),
                new LineEntry( 240, "12 pt"),
                new LineEntry( 320, "16 pt")
            };
            MM_ENTRIES = new LineEntry[] {
                new LineEntry( 0, "Hair"),
                new LineEntry( 6, "0.1 mm"),
                new LineEntry( 14, "¼ mm"),
                new LineEntry( 28, "½ mm"),
                new LineEntry( 57, "1 mm"),
                new LineEntry( 85, "1.5 mm"),
                new LineEntry( 113, "2 mm"),
                new LineEntry( 170, "3 mm"),
                new LineEntry( 227, "4 mm"),
                new LineEntry( 283, "5 mm"),
                new LineEntry( 340, "6 mm")
            };

            UNITS = new EditWidthUnit[] {
                new EditWidthUnit("pt", PT_ENTRIES, 1440.0/72.0),
                new EditWidthUnit("mm", MM_ENTRIES, 1440.0/25.4)
            };
            #pragma warning restore 414
            stringFormat = new StringFormat(StringFormat.GenericDefault);
            stringFormat.LineAlignment = StringAlignment.Center;
            stringFormat.Alignment = StringAlignment.Near;
        }

        public int getEditWidth()  {
            return widthEdit.Width;
        }

        /// <summary>
        /// Widens the edit and moves the label and combo right by the same delta, shrinking the
        /// combo so its right edge stays put. Example: 30 to 40 gives delta 10, label 32 to 42,
        /// combo left 52 to 62, width 116 to 106.
        /// </summary>
        public void setEditWidth(int value)    {
            int   oldWidth;
            int   deltaWidth;
            oldWidth = widthEdit.Width;
            deltaWidth = value - oldWidth;
            unitLabel.Left = unitLabel.Left + deltaWidth;
            lineComboBox.Width = lineComboBox.Width - deltaWidth;
            lineComboBox.Left = lineComboBox.Left + deltaWidth;
            widthEdit.Width = value;
        }

        /// <summary>
        /// Unknown units throw ArgumentException, so TransferToDataSet and setValue fail for an
        /// unmapped WidthDataUnit.
        /// </summary>
        private static double TwipsToUnit(double twips, LengthUnit unit) {
            switch(unit) {
            case LengthUnit.Inch:
                return twips/1440.0;
            case LengthUnit.Millimeter:
                return twips * 25.4/1440.0;
            case LengthUnit.Point:
                return twips * 72.0/1440.0;
            case LengthUnit.Twips:
                return twips;
            default:
                throw new ArgumentException("Unknown unit");
            }
        }

        /// <summary>
        /// An undefined edit sends a null CDouble. Otherwise the edit value becomes twips and then
        /// the data unit: 2 pt gives 40 twips, then 40*25.4/1440 ≈ 0.706 if the data is in
        /// millimetres.
        /// </summary>
        public void TransferToDataSet()    {
            if (widthEdit.Undefined)   {
                    subscriber.transferToDataSet((CDouble) null);
                    return;
            }
            double      tempWidth;
            double      transferWidth;
            tempWidth = widthEdit.Value * currentUnit.multiplier;
            transferWidth = TwipsToUnit(tempWidth, WidthDataUnit);
            subscriber.transferToDataSet(new CDouble(transferWidth));
        }

        /// <summary>
        /// value is in WidthDataUnit. Dividing by one twip's worth of that unit gives twips, and
        /// the multiplier gives edit units: 0.5 inch divides by 1/1440 to give 720 twips, which is
        /// 36 in pt.
        /// </summary>
        public void setValue(double value)   {
            double   tempValue;
            double   transferValue;
            tempValue = TwipsToUnit(1.0, WidthDataUnit);
            transferValue = value/tempValue;
            widthEdit.Value = transferValue/currentUnit.multiplier;

            // Reselects the matching preset, or none, without writing the edit back.
            UpdateLineCombo();
        }

        public void setValue(int value)    {
            setValue((double) value);
        }

        /// <summary>
        /// Clearing the selection raises SelectedIndexChanged with a null item, which the handler
        /// ignores.
        /// </summary>
        public void setUndefined(bool value)   {
            widthEdit.Undefined = value;
            lineComboBox.SelectedIndex = -1;
        }

        public string getDefaultUnit()  {
            return m_DefaultUnit;
        }

        /// <summary>
        /// A null unit means pt. A string not in UNITS is ignored and leaves all state unchanged. A
        /// known unit refills the combo with its presets and remeasures the label widths. The
        /// current edit number is kept as it is, not converted.
        /// </summary>
        public void setDefaultUnit(string value)    {
            int   index;
            if (value == null)
                value = "pt";
            for (index = 0; index < UNITS.Length; index++) {
                if (UNITS[index].unitStr.Equals(value)) {
                    break;
                }
            }
            if (index >= UNITS.Length) {
                return;
            }

            currentUnit = UNITS[index];
            m_DefaultUnit = value;

            lineComboBox.Items.Clear();
            lineComboBox.MaxDropDownItems = currentUnit.entries.Length;
            lineComboBox.Items.AddRange(currentUnit.entries);
            {
                // Text is measured with a Graphics taken from a zero window handle, in the
                // control's Font, and rounded up to whole pixels.
                IntPtr  hDC = new IntPtr();
                Graphics g = Graphics.FromHwnd(hDC);
                double  maxWidth = 0.0;
                for (int i = 0; i < currentUnit.entries.Length; i++) {
                    maxWidth = Math.Max(g.MeasureString(currentUnit.entries[i].text, Font).Width, maxWidth);
                }
                textWidth = DoubleUtilities.Ceiling(maxWidth);
                g.Dispose();
            }

            // Replaces the placeholder label text set in InitializeComponent.
            unitLabel.Text = m_DefaultUnit;
        }

        public LengthUnit WidthDataUnit {
            get {
                return(widthDataUnit);
            } set {
                widthDataUnit = value;
            }
        }

        protected override void OnEnabledChanged(System.EventArgs e)   {
            base.OnEnabledChanged(e);
            bool   enabled;
            enabled = Enabled;
            widthEdit.Enabled = enabled;
            unitLabel.Enabled = enabled;
            lineComboBox.Enabled = enabled;
        }

        /// <summary>
        /// A preset sets the edit to twips divided by the multiplier (40 twips shows 2 in pt). The
        /// guard keeps widthEdit_textChanged from running UpdateLineCombo and a second transfer.
        /// </summary>
        private void lineComboBox_selectedIndexChanged(object source, EventArgs e)  {
            LineEntry   entry;
            entry = (LineEntry) lineComboBox.SelectedItem;
            if (entry != null && !settingValue)    {
                settingValue = true;
                double	tempValue;
                tempValue = entry.width/currentUnit.multiplier;
                widthEdit.Value = tempValue;
                if (valueTransfer == ValueTransfer.Immediate)   {
                    TransferToDataSet();
                }
                settingValue = false;
            }
        }

        /// <summary>
        /// A negative index is the closed combo's own face with nothing selected, so the bar is
        /// drawn from the edit's current value. An undefined value draws only the background.
        /// </summary>
        private void lineComboBox_drawItem(object source, DrawItemEventArgs e)     {
            String          text = null;
            int             width;
            bool            undefined;
            if (e.Index < 0)  {
                width = (Int32) (widthEdit.Value*currentUnit.multiplier);
                undefined = widthEdit.Undefined;
            } else  {
                LineEntry   entry;
                entry = (LineEntry) lineComboBox.Items[e.Index];
                width = entry.width;
                text = entry.text;
                undefined = false;
            }

            Brush   backBrush;
            if ((e.State & DrawItemState.Disabled) != 0)    {
                backBrush = SystemBrushes.Control;
            } else  {
                backBrush = new SolidBrush(e.BackColor);
            }
            e.Graphics.FillRectangle(backBrush, e.Bounds);
            if (!undefined)    {
                int     centerY;
                int     barLeft;

                centerY = e.Bounds.Y + e.Bounds.Height/2;
                barLeft = 0;
                // Only list items get text. The edit face of the combo draws the bar from the left
                // edge.
                if ((e.State & DrawItemState.ComboBoxEdit) == 0)  {
                    e.Graphics.DrawString(text, Font, blackBrush, e.Bounds, stringFormat);
                    barLeft = textWidth;
                }

				float   dpiY;
				dpiY     = e.Graphics.DpiY;
                // Twips become pixels at the device DPI, capped at 4 pixels less than the item
                // height and at least 1 pixel: 40 twips at 96 dpi gives 2.67, truncated to 2.
                width     = Math.Min((Int32)(dpiY*width/1440.0f), e.Bounds.Height-4);
                if (width < 1)
                    width = 1;
                Brush   foreBrush;
                if ((e.State & DrawItemState.Selected) != 0)    {
                    foreBrush = new SolidBrush(SystemColors.HighlightText);
                }  else  {
                    foreBrush = new SolidBrush(SystemColors.WindowText);
                }

                e.Graphics.FillRectangle(foreBrush,
                    e.Bounds.X+barLeft,
                    centerY-width/2,
                    e.Bounds.Right-barLeft,
                    width);
                if ((e.State & DrawItemState.Focus) != 0)    {
                    e.DrawFocusRectangle();
                }
            }
       }

        /// <summary>
        /// The edit value is turned into whole twips by truncation and matched exactly against the
        /// presets. A value between presets, or one that truncates below a rounded preset, leaves
        /// nothing selected. The guard stops selectedIndexChanged from rewriting the edit.
        /// </summary>
        private void UpdateLineCombo()     {
            settingValue = true;
            int     width = (int)(widthEdit.Value*currentUnit.multiplier);
            bool    found = false;
            for (int i = 0; i < currentUnit.entries.Length; i++) {
                if (currentUnit.entries[i].width == width) {
                    lineComboBox.SelectedIndex = i;
                    found = true;
                    break;
                }
            }
            if (!found)    {
                lineComboBox.SelectedIndex = -1;
            }
            settingValue = false;
        }

        /// <summary>
        /// User typing updates the preset selection. Programmatic changes made under the guard skip
        /// both the update and the transfer.
        /// </summary>
        private void widthEdit_textChanged(object source, EventArgs e)   {
            if (!settingValue)    {
                UpdateLineCombo();
                if(valueTransfer == ValueTransfer.Immediate)    {
                    TransferToDataSet();
                }
            }
        }

        /// <summary>
        /// Wired to LostFocus of both the combo and the edit, so leaving either one transfers in
        /// OnLeaveOrReturn mode.
        /// </summary>
        private void control_leave(object source, EventArgs e) {
            if (valueTransfer == ValueTransfer.OnLeaveOrReturn)  {
                   TransferToDataSet();
            }
        }


        /// <summary>
        /// Data-set binding members below hand straight on to the ControlSubscriber.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IMultiValueProvider MultiValueProvider {
            get {
                return subscriber.MultiValueProvider;
            }
            set {
                subscriber.MultiValueProvider = value;
            }
        }

        public String DataSetKey {
            get {
                return subscriber.DataSetKey;
            }
            set {
                subscriber.DataSetKey = value;
            }
        }

        public void SetDataSetValue(Value value) {
            subscriber.SetDataSetValue(value);
        }

        public void SetDataSetValues(Value[] values) {
            subscriber.SetDataSetValues(values);
        }

        public Value GetDataSetValue(bool useKey) {
            return subscriber.GetDataSetValue(useKey);
        }

        public Value[] GetDataSetValues(bool useKey) {
            return subscriber.GetDataSetValues(useKey);
        }


        public bool Subscribe {
            get {
                return (subscriber.Subscribe);
            } set {
                subscriber.Subscribe = (value);
            }
        }

        public ValueTransfer ValueTransfer {

            get {return (valueTransfer); }
            set {valueTransfer = value; }
        }

        public bool ReadOnlyDefault {

            get {return (subscriber.ReadonlyDefault); }
            set {subscriber.ReadonlyDefault = value; }
        }

        /// <summary>
        /// Write-only: read-only disables the combo entirely but only makes the edit read-only, so
        /// its text can still be selected.
        /// </summary>
        public bool Readonly {
            set {
                lineComboBox.Enabled = !value;
                widthEdit.ReadOnly = value;
            }
        }

        public void SetCheckout(AcceptEventHandler checkoutHandler)   {
            this.checkoutHandler = checkoutHandler;
        }

        /// <summary>
        /// Cycles the subscriber's Active flag off and on, only when it is already active.
        /// </summary>
        public void FetchValues() {
            if (subscriber.Active) {
                ((IDisplayStateListener) this).OnHide();
                ((IDisplayStateListener) this).OnShow();
            }
        }

        void IDisplayStateListener.OnShow() {
            subscriber.Active = true;
        }

        void IDisplayStateListener.OnHide() {
            subscriber.Active = false;
        }

        /// <summary>
        /// DropDownList with OwnerDrawFixed means every item and the closed face go through
        /// lineComboBox_drawItem. The edit keeps its default location at the left, and the initial
        /// label text is replaced in the constructor.
        /// </summary>
        private void InitializeComponent() {
            this.lineComboBox = new System.Windows.Forms.ComboBox();
            this.widthEdit = new GaltaVan.UI.FormattedEdit();
            this.unitLabel = new System.Windows.Forms.Label();
            
            this.Size = new System.Drawing.Size(168, 21);
            this.Text = "";
            
            this.lineComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lineComboBox.Location = new System.Drawing.Point(52, 0);
            this.lineComboBox.Size = new System.Drawing.Size(116, 21);
            this.lineComboBox.TabIndex = 1;
            this.lineComboBox.Text = "";
            this.lineComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.lineComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.lineComboBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.lineComboBox_drawItem);  
            this.lineComboBox.SelectedIndexChanged += new System.EventHandler(this.lineComboBox_selectedIndexChanged);
            
            this.widthEdit.Size = new System.Drawing.Size(30, 20);
            this.widthEdit.TabIndex = 0;
            this.widthEdit.Value = 8.88;
            this.widthEdit.Format = "#.##";
            this.widthEdit.NumberType = GaltaVan.UI.NumberType.Double;
            this.widthEdit.TextChanged += new System.EventHandler(this.widthEdit_textChanged);
            
            this.unitLabel.Location = new System.Drawing.Point(32, 4);
            this.unitLabel.Size = new System.Drawing.Size(16, 14);
            this.unitLabel.TabIndex = 2;
            this.unitLabel.TabStop = false;
            this.unitLabel.Text = "mmm";

            this.Controls.AddRange(new System.Windows.Forms.Control[] 
                {this.unitLabel,
                this.widthEdit,
                this.lineComboBox});
                
        }

        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (components != null ) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
       
        /// <summary>
        /// ToString returns the label, which the combo uses for item text; the width is in twips.
        /// </summary>
        private sealed class LineEntry  {

            internal int    width;
            internal String text;

            public LineEntry(int width, String text)   {
                this.width = width;
                this.text = text;
            }

            public override String ToString()    {
                return text;
            }
        }

        /// <summary>
        /// unitStr is matched exactly by setDefaultUnit and shown in the unit label.
        /// </summary>
        private sealed class EditWidthUnit {
            internal String     unitStr;
            internal LineEntry[] entries;
            internal double     multiplier;

            internal EditWidthUnit(String unitStr, LineEntry[] entries, double multiplier)  {
                this.unitStr = unitStr;
                this.entries = entries;
                this.multiplier = multiplier;
            }
        }
    }
}
