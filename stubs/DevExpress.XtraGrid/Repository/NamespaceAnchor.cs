// Stand-in for the DevExpress.XtraGrid.Repository namespace, which a form imports without using any of
// its types: this internal class only makes the namespace exist in the assembly.
namespace DevExpress.XtraGrid.Repository
{
    internal static class NamespaceAnchor
    {
    }
}
