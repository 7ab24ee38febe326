// The TAM3 files import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile. GaltaVan.LabAssistant.RPC is not declared: it
// would hide the RPC class (Devices.Com.Rpc) from all GaltaVan.LabAssistant code, so its using
// lines are removed.
namespace GaltaVan.LabAssistant.Dsp
{
}
namespace GaltaVan.LabAssistant.TAM3Communication
{
}
