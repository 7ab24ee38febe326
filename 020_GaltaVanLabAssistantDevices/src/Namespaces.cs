// The TAM Air files import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Compatibility
{
}
namespace GaltaVan.LabAssistant.Core.Xml
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Calorimeters
{
}
namespace GaltaVan.LabAssistant.ExceptionTypes
{
}
namespace GaltaVan.LabAssistant.Server.Action
{
}
namespace GaltaVan.LabAssistant.Support
{
}
namespace GaltaVan.LabAssistant.Trainers
{
}
