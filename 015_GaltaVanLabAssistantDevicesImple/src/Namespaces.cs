// The TAM Air client forms import these namespaces (using directives) but use none of their
// classes; the declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Data.LabDevices.Renbenex.TAMAir
{
}
namespace GaltaVan.LabAssistant.Data.LabProtocols
{
}
namespace GaltaVan.LabAssistant.Experiments.Pushed.Client
{
}
namespace GaltaVan.LabAssistant.ExternalProcesses
{
}
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirCommon
{
}
