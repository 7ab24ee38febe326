// Stand-in for DevComponents.DotNetBar (outside UI library, not served by any registry): the
// enumerations the suite sets.
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    /// <summary>The look of the bars; the Windows Forms renderer draws them all alike.</summary>
    public enum eDotNetBarStyle { Office2000, Office2003 }

    /// <summary>The dock site a bar sits in.</summary>
    public enum eDockSide { None, Left, Right, Top, Bottom }

    /// <summary>Keyboard shortcuts, as Windows Forms key values.</summary>
    public enum eShortcut
    {
        None = Keys.None,
        F2 = Keys.F2,
        CtrlA = Keys.Control | Keys.A,
        CtrlC = Keys.Control | Keys.C,
        CtrlV = Keys.Control | Keys.V,
        CtrlX = Keys.Control | Keys.X,
        CtrlZ = Keys.Control | Keys.Z,
        Del = Keys.Delete,
        Ins = Keys.Insert
    }
}
