// Stand-in for the instrument maker's CalorimetryCommon library (device software): the suite's files import
// these namespaces without calling anything in them; each holds only this marker so that the imports resolve.

namespace CalorimetryCommon
{
	internal static class NamespaceMarker { }
}
