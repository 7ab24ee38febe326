// Stand-in for the DevExpress.XtraEditors.Controls enumerations that the suite's editors set.
namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default, NoBorder, Simple, Flat, HotFlat, UltraFlat, Style3D, Office2003 }

    public enum ButtonPredefines { Glyph, Close, Right, Left, Up, Down, Ellipsis, Combo, Plus, Minus, Delete, OK }

    /// <summary>Standard: the text is typed; DisableTextEditor: chosen only from the list; HideTextEditor: no text box.</summary>
    public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }

    public enum ShowDropDown { SingleClick, DoubleClick, Never }

    public enum EditValueChangedFiringMode { Default, Buffered }
}
