// Namespaces that the analysis UI files import without using a class of them; the declarations
// let those using directives compile.
namespace GaltaVan.LabAssistant.DataSources
{
}
namespace GaltaVan.LabAssistant.Diagram
{
}
namespace GaltaVan.LabAssistant.Elements
{
}
namespace GaltaVan.LabAssistant.DataSets.TableAlgebra
{
}
namespace GaltaVan.LabAssistant.UI.TableParser
{
}
