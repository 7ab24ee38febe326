// The TAM3 server files import these namespaces (using directives) but use none of their classes;
// the declarations let those using directives compile. Imports of GaltaVan.LabAssistant.Argument,
// .Common, .Devices.Com.Rpc.Client and .Devices.Implementations.Renbenex.Thermostat are removed
// instead: declared, they would hide classes of those names from other GaltaVan code.
namespace GaltaVan.LabAssistant.DevicesCommon
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Calorimetry
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimetry
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.DevicesCommon
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Periphery
{
}
namespace GaltaVan.LabAssistant.Commands.Renbenex
{
}
namespace GaltaVan.LabAssistant.DataSets.Schemata
{
}
namespace GaltaVan.LabAssistant.PersistentState.Config.Locations
{
}
namespace GaltaVan.LabAssistant.Server.PersistentState.Config.Servers
{
}
namespace GaltaVan.LabAssistant.Util.Datalog
{
}
