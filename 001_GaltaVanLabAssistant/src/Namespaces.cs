// The TAM3 client files import these namespaces (using directives) but use none of their classes;
// the declarations let those using directives compile. The import of
// GaltaVan.LabAssistant.Devices.Com.DeviceCache is removed instead: declared, it would hide the
// DeviceCache class from the Devices.Com code.
namespace GaltaVan.LabAssistant.ActionsClient
{
}
namespace GaltaVan.LabAssistant.Calorimetry.Client
{
}
namespace GaltaVan.LabAssistant.Devices.Communication
{
}
namespace GaltaVan.LabAssistant.Devices.Compatibility
{
}
namespace GaltaVan.LabAssistant.Devices.Com.Conditions
{
}
namespace GaltaVan.LabAssistant.Devices.Generic
{
}
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Generic
{
}
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Multical
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Common.Base
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.MP150
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Thermometry
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Internal
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.Commands
{
}
namespace GaltaVan.LabAssistant.Plugins
{
}
namespace GaltaVan.LabAssistant.Ui
{
}
namespace GaltaVan.LabAssistant.UI.Controls
{
}
