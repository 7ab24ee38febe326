// Stand-in for DevExpress.XtraEditors.Repository.RepositoryItemTextEdit and the text-based items built
// on it (memo, picture, date, spin, progress): the settings that TextEdit and its kin apply to their
// Windows Forms controls.
using System;
using System.Drawing;
using DevExpress.Utils;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemTextEdit : RepositoryItem
    {
        private char passwordChar;
        private int maxLength;
        private readonly FormatInfo displayFormat = new FormatInfo();
        private readonly FormatInfo editFormat = new FormatInfo();
        private readonly MaskProperties mask = new MaskProperties();

        public char PasswordChar { get { return passwordChar; } set { passwordChar = value; OnPropertiesChanged(); } }
        public int MaxLength { get { return maxLength; } set { maxLength = value; OnPropertiesChanged(); } }
        public bool ValidateOnEnterKey { get; set; }
        public FormatInfo DisplayFormat { get { return displayFormat; } }
        public FormatInfo EditFormat { get { return editFormat; } }
        public MaskProperties Mask { get { return mask; } }

        public override BaseEdit CreateEditor() { return new TextEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemTextEdit source = item as RepositoryItemTextEdit;
            if (source == null) return;
            passwordChar = source.passwordChar;
            maxLength = source.maxLength;
            ValidateOnEnterKey = source.ValidateOnEnterKey;
            CopyFormat(source.displayFormat, displayFormat);
            CopyFormat(source.editFormat, editFormat);
            mask.EditMask = source.mask.EditMask;
            mask.MaskType = source.mask.MaskType;
        }

        private static void CopyFormat(FormatInfo from, FormatInfo to)
        {
            to.FormatType = from.FormatType;
            to.FormatString = from.FormatString;
            to.Format = from.Format;
        }
    }

    public class RepositoryItemMemoExEdit : RepositoryItemTextEdit
    {
        /// <summary>
        /// The library's memo-ex item edits its text in a popup MemoExEdit; this stub creates a
        /// plain multiline MemoEdit instead.
        /// </summary>
        public override BaseEdit CreateEditor() { return new MemoEdit(); }
    }

    public class RepositoryItemPictureEdit : RepositoryItem
    {
        public override BaseEdit CreateEditor() { return new PictureEdit(); }
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        public event EventHandler CheckedChanged;

        public string Caption { get; set; } = "";

        public override BaseEdit CreateEditor() { return new CheckEdit(); }

        public override void Assign(RepositoryItem item)
        {
            base.Assign(item);
            RepositoryItemCheckEdit source = item as RepositoryItemCheckEdit;
            if (source == null) return;
            Caption = source.Caption;
            CheckedChanged += source.CheckedChanged;
        }

        protected internal void RaiseCheckedChanged(EventArgs e)
        {
            if (CheckedChanged != null) CheckedChanged(OwnerEdit, e);
        }
    }

    public class RepositoryItemProgressBar : RepositoryItem
    {
        private int minimum, maximum = 100, step = 10;

        public int Minimum { get { return minimum; } set { minimum = value; OnPropertiesChanged(); } }
        public int Maximum { get { return maximum; } set { maximum = value; OnPropertiesChanged(); } }
        public int Step { get { return step; } set { step = value; OnPropertiesChanged(); } }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }

        public override BaseEdit CreateEditor() { return new ProgressBarControl(); }
    }
}
