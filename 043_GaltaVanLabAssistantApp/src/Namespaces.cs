// Namespaces that part 043's files import without using a class of them.
namespace GaltaVan.LabAssistant.ServiceInterface { }
