// The device parts import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile. GaltaVan.LabAssistant.Devices.View, .Core,
// .Action and .Server, and GaltaVan.LabAssistant.Server.Com, are not declared: they would hide
// System.Windows.Forms.View, GaltaVan.LabAssistant.Core, System.Action, GaltaVan.LabAssistant.Server
// and GaltaVan.Com from the code inside those namespaces, so the using directives that named them
// are gone.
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
namespace GaltaVan.LabAssistant.Server.Device.Maxum
{
}
namespace GaltaVan.LabAssistant.Server.Device.Siemens95
{
}
