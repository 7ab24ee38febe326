// Namespaces that files of this part import but take no class from yet: the declarations let the
// using directives compile.
namespace GaltaVan.LabAssistant.Security.Internal
{
}
namespace GaltaVan.LabAssistant.ResultsDb
{
}
namespace GaltaVan.LabAssistant.Rights
{
}
