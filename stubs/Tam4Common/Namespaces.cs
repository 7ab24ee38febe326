// Stand-in for the instrument maker's Tam4Common library (device software): the suite's files import
// these namespaces without calling anything in them; each holds only this marker so that the imports resolve.

namespace Tam4Common
{
	internal static class NamespaceMarker { }
}
