// The TAM calorimeter forms import these namespaces (using directives) but use none of their
// classes; the declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Devices.Implementations.COM
{
}
namespace GaltaVan.LabAssistant.Exceptions
{
}
namespace GaltaVan.LabAssistant.UI.Icons
{
}
