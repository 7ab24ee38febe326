// Stand-in for the DevExpress.Utils enumerations that the suite's designer code sets:
// tri-state options, text alignment and wrapping, value format kinds and caption locations.
namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }

    public enum HorzAlignment { Default, Near, Center, Far }

    public enum VertAlignment { Default, Top, Center, Bottom }

    public enum WordWrap { Default, Wrap, NoWrap }

    public enum FormatType { None, Numeric, DateTime, Custom }

    public enum Locations { Default, Left, Top, Right, Bottom }

    /// <summary>Which parts of a ViewStyle apply (old style sheets).</summary>
    [System.Flags]
    public enum StyleOptions
    {
        StyleEnabled = 1, UseBackColor = 2, UseDrawEndEllipsis = 4, UseDrawFocusRect = 8, UseFont = 16,
        UseForeColor = 32, UseHorzAlignment = 64, UseImage = 128, UseVertAlignment = 256, UseWordWrap = 512
    }
}
