// Namespaces that part 012's files import without using a class of them.
namespace GaltaVan.LabAssistant.Security.Rpc { }
namespace GaltaVan.LabAssistant.Devices.Rpc { }
