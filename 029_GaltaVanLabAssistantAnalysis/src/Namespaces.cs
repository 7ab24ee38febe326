// Namespaces of the analysis library that its files import without using a class of them.
namespace GaltaVan.LabAssistant.Analysis.TableOutput
{
}
