// The device parts import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile. GaltaVan.LabAssistant.Devices.View, .Core,
// .Action and .Server are not declared: they would hide System.Windows.Forms.View,
// GaltaVan.LabAssistant.Core, System.Action and GaltaVan.LabAssistant.Server from the device code,
// so the using directives that named them are gone.
namespace GaltaVan.LabAssistant.Calibrations
{
}
namespace GaltaVan.LabAssistant.Exec
{
}
namespace GaltaVan.LabAssistant.IO.RunSequences
{
}
namespace GaltaVan.LabAssistant.Measurement
{
}
namespace GaltaVan.LabAssistant.Security.Requests
{
}
namespace GaltaVan.LabAssistant.DataSets.Types
{
}
namespace GaltaVan.LabAssistant.Util.Device
{
}
namespace GaltaVan.LabAssistant.Devices.Configuration
{
}
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Instruments
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Common
{
}
namespace GaltaVan.LabAssistant.Devices.ISP
{
}
namespace GaltaVan.LabAssistant.Devices.Maxum
{
}
namespace GaltaVan.LabAssistant.Devices.Siemens95
{
}
namespace GaltaVan.LabAssistant.Server.Com
{
}
namespace GaltaVan.LabAssistant.Server.Device.Maxum
{
}
namespace GaltaVan.LabAssistant.Server.Device.Siemens95
{
}
