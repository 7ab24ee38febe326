// The TAM III thermostat's regulators import this namespace (a using directive) but use none of its
// classes; the declaration lets that using directive compile.
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Thermostat
{
}
