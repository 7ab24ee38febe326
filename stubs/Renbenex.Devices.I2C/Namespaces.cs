// Stand-in for the instrument maker's Renbenex.Devices.I2C library (device software): the suite's files import
// these namespaces without calling anything in them; each holds only this marker so that the imports resolve.

namespace Renbenex.Devices.I2C
{
	internal static class NamespaceMarker { }
}
