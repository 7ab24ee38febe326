// Namespaces that files of this part import (using directives) but take no class from; the
// declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Util.Test
{
}
namespace GaltaVan.LabAssistant.Util.FastStream
{
}
namespace GaltaVan.LabAssistant.Diagnostics
{
}
namespace GaltaVan.LabAssistant.Core.Dynamics
{
}
namespace GaltaVan.Error
{
}
namespace GaltaVan.DataReaders
{
}
