// Stand-in for DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit and the button-based items
// (combo box, image combo box, date, spin, popup container, radio group): buttons, item lists and the
// events that the editors raise.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        private readonly EditorButtonCollection buttons = new EditorButtonCollection();
        private TextEditStyles textEditStyle;

        public event ButtonPressedEventHandler ButtonClick;

        public RepositoryItemButtonEdit()
        {
            buttons.CollectionChanged += delegate { OnPropertiesChanged(); };
        }

        public EditorButtonCollection Buttons { get { return buttons; } }
        public TextEditStyles TextEditStyle { get { return textEditStyle; } set { textEditStyle = value; OnPropertiesChanged(); } }
        public BorderStyles ButtonsStyle { get; set; }

        public override BaseEdit CreateEditor() { return new ButtonEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemButtonEdit source = item as RepositoryItemButtonEdit;
            if (source == null) return;
            textEditStyle = source.textEditStyle;
            ButtonsStyle = source.ButtonsStyle;
            buttons.Assign(source.buttons);
            ButtonClick += source.ButtonClick;
        }

        protected internal void RaiseButtonClick(ButtonPressedEventArgs e)
        {
            if (ButtonClick != null) ButtonClick(OwnerEdit, e);
        }
    }

    public class RepositoryItemComboBox : RepositoryItemButtonEdit
    {
        private readonly ComboBoxItemCollection items;

        public event EventHandler SelectedIndexChanged;

        public RepositoryItemComboBox() : this(new ComboBoxItemCollection()) { }

        protected RepositoryItemComboBox(ComboBoxItemCollection items)
        {
            this.items = items;
            items.CollectionChanged += delegate { OnPropertiesChanged(); };
        }

        public ComboBoxItemCollection Items { get { return items; } }
        public bool CycleOnDblClick { get; set; } = true;
        public ShowDropDown ShowDropDown { get; set; }

        /// <summary>The button that opens the list; -1 for the Combo-kind button.</summary>
        public int ActionButtonIndex { get; set; }

        public override BaseEdit CreateEditor() { return new ComboBoxEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemComboBox source = item as RepositoryItemComboBox;
            if (source == null) return;
            CycleOnDblClick = source.CycleOnDblClick;
            ShowDropDown = source.ShowDropDown;
            ActionButtonIndex = source.ActionButtonIndex;
            items.Assign(source.items);
            SelectedIndexChanged += source.SelectedIndexChanged;
        }

        protected internal void RaiseSelectedIndexChanged(EventArgs e)
        {
            if (SelectedIndexChanged != null) SelectedIndexChanged(OwnerEdit, e);
        }
    }

    public class RepositoryItemImageComboBox : RepositoryItemComboBox
    {
        public RepositoryItemImageComboBox() : base(new ImageComboBoxItemCollection()) { }

        public new ImageComboBoxItemCollection Items { get { return (ImageComboBoxItemCollection)base.Items; } }
        public ImageList SmallImages { get; set; }

        public override BaseEdit CreateEditor() { return new ImageComboBoxEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemImageComboBox source = item as RepositoryItemImageComboBox;
            if (source != null) SmallImages = source.SmallImages;
        }
    }

    public class RepositoryItemDateEdit : RepositoryItemButtonEdit
    {
        public override BaseEdit CreateEditor() { return new DateEdit(); }
    }

    public class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        private decimal minValue, maxValue;
        private bool isFloatValue = true;

        /// <summary>MinValue and MaxValue both 0 mean no limits.</summary>
        public decimal MinValue { get { return minValue; } set { minValue = value; OnPropertiesChanged(); } }
        public decimal MaxValue { get { return maxValue; } set { maxValue = value; OnPropertiesChanged(); } }
        public bool IsFloatValue { get { return isFloatValue; } set { isFloatValue = value; OnPropertiesChanged(); } }
        public decimal Increment { get; set; } = 1;

        public override BaseEdit CreateEditor() { return new SpinEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemSpinEdit source = item as RepositoryItemSpinEdit;
            if (source == null) return;
            minValue = source.minValue;
            maxValue = source.maxValue;
            isFloatValue = source.isFloatValue;
            Increment = source.Increment;
        }
    }

    public class RepositoryItemPopupContainerEdit : RepositoryItemButtonEdit
    {
        public event CancelEventHandler QueryPopUp;

        public PopupContainerControl PopupControl { get; set; }

        /// <summary>The combo button opens the popup.</summary>
        public int ActionButtonIndex { get; set; }

        public override BaseEdit CreateEditor() { return new PopupContainerEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemPopupContainerEdit source = item as RepositoryItemPopupContainerEdit;
            if (source == null) return;
            PopupControl = source.PopupControl;
            ActionButtonIndex = source.ActionButtonIndex;
            QueryPopUp += source.QueryPopUp;
        }

        protected internal void RaiseQueryPopUp(CancelEventArgs e)
        {
            if (QueryPopUp != null) QueryPopUp(OwnerEdit, e);
        }
    }

    public class RepositoryItemRadioGroup : RepositoryItem
    {
        private readonly RadioGroupItemCollection items = new RadioGroupItemCollection();

        public RepositoryItemRadioGroup()
        {
            items.CollectionChanged += delegate { OnPropertiesChanged(); };
        }

        public RadioGroupItemCollection Items { get { return items; } }

        public override BaseEdit CreateEditor() { return new RadioGroup(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemRadioGroup source = item as RepositoryItemRadioGroup;
            if (source != null) items.Assign(source.items);
        }
    }
}
