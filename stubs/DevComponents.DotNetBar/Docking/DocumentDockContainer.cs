// Stand-in for DevComponents.DotNetBar (outside UI library): the documents docked in a dock site.
// The suite docks no documents and only clears it.
namespace DevComponents.DotNetBar.Docking
{
    public class DocumentDockContainer
    {
    }
}
