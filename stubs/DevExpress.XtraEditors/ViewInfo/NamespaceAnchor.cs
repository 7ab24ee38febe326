// Stand-in for the DevExpress.XtraEditors.ViewInfo namespace, which a form imports without using any of
// its types: this internal class only makes the namespace exist in the assembly.
namespace DevExpress.XtraEditors.ViewInfo
{
    internal static class NamespaceAnchor
    {
    }
}
