// The parts import these namespaces (using directives) but no file declares a class in them; the
// declarations let those using directives compile. GaltaVan.LabAssistant.Com is not declared: it
// would hide GaltaVan.Com from the LabAssistant code that names it as "Com".
namespace GaltaVan.LabAssistant.AnalysisCore
{
}
namespace GaltaVan.LabAssistant.Calorimetry
{
}
namespace GaltaVan.LabAssistant.Commands
{
}
namespace GaltaVan.LabAssistant.Communication
{
}
namespace GaltaVan.LabAssistant.Data
{
}
namespace GaltaVan.LabAssistant.ExperimentsCommon
{
}
namespace GaltaVan.LabAssistant.Paths
{
}
namespace GaltaVan.LabAssistant.Reports
{
}
namespace GaltaVan.LabAssistant.Resources
{
}
namespace GaltaVan.LabAssistant.ResultsCommon
{
}
namespace GaltaVan.LabAssistant.ServerCore
{
}
namespace GaltaVan.LabAssistant.Users
{
}
namespace GaltaVan.LabAssistant.Devices.Emulation
{
}
namespace GaltaVan.LabAssistant.Experiments.Conducted
{
}
namespace GaltaVan.LabAssistant.Experiments.Containers
{
}
namespace GaltaVan.LabAssistant.Experiments.Runner
{
}
namespace GaltaVan.LabAssistant.Server.Core
{
}
namespace GaltaVan.LabAssistant.Util.DataSets
{
}
namespace NullableClasses
{
}
