// Stand-in for DevExpress.XtraEditors.Mask.MaskProperties: the input mask of a text editor. Spin edits
// read the decimal places of a numeric mask; other masks are kept.
namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None, DateTime, DateTimeAdvancingCaret, Numeric, RegEx, Regular, Simple, Custom }

    public class MaskProperties
    {
        public string EditMask { get; set; } = "";
        public MaskType MaskType { get; set; }
        public bool UseMaskAsDisplayFormat { get; set; }
    }
}
