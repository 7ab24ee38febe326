// The multimeter forms import this namespace (a using directive) but use none of its classes; the
// declaration lets that using directive compile.
namespace GaltaVan.LabAssistant.Devices.Com.IO
{
}
