// The accessory files import these namespaces (using directives) but use none of their classes;
// the declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Cores.Server
{
}
namespace GaltaVan.LabAssistant.DataLoggers
{
}
namespace GaltaVan.LabAssistant.DataLogging
{
}
namespace GaltaVan.LabAssistant.DataSets.Serializable.RenbenexTAM
{
}
namespace GaltaVan.LabAssistant.Datasets
{
}
namespace GaltaVan.LabAssistant.Devices.Accessories.Flow.MassFlow
{
}
namespace GaltaVan.LabAssistant.Devices.Com.Sockets
{
}
namespace GaltaVan.LabAssistant.Devices.ComputerSystems
{
}
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Environment
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.ComputerSystems
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Products
{
}
namespace GaltaVan.LabAssistant.Drivers.NetworkCore.NetworkAccessClient
{
}
namespace GaltaVan.LabAssistant.Drivers.Serial
{
}
namespace GaltaVan.LabAssistant.Security.Serializable
{
}
namespace GaltaVan.LabAssistant.SecurityCommon
{
}
namespace GaltaVan.LabAssistant.Server.ComputerSystems
{
}
namespace GaltaVan.LabAssistant.Server.Core.Exporter
{
}
namespace GaltaVan.LabAssistant.Server.Log
{
}
namespace GaltaVan.LabAssistant.Server.Unsorted
{
}
namespace GaltaVan.LabAssistant.TdmController.Implementations.RenbenexTAM.ProtocolListeners
{
}
