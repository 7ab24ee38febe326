// Namespaces that part 005's files import without using a class of them.
namespace GaltaVan.LabAssistant.Permissions { }
namespace GaltaVan.LabAssistant.ResultsApi { }
