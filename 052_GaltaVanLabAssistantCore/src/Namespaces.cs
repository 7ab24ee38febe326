// Imported by the parts (using directives) without using a class of it; declared so that those
// using directives compile.
namespace GaltaVan.LabAssistant.Core.DataSets
{
}
