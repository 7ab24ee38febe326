// Namespaces that part 012's files import without using a class of them.
namespace GaltaVan.LabAssistant.Security.Rpc { }
namespace GaltaVan.LabAssistant.Devices.Rpc { }
// Declared in the library too, where they hold no class, so not seen from this assembly.
namespace GaltaVan.Rpc { }
namespace GaltaVan.Communication.Lightweight { }
