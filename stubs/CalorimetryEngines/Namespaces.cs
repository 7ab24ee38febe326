// Stand-in for the instrument maker's CalorimetryEngines library (device software): the suite's files import
// these namespaces without calling anything in them; each holds only this marker so that the imports resolve.

namespace CalorimetryEngines
{
	internal static class NamespaceMarker { }
}

namespace CalorimetryEngines.MP150.Requests
{
	internal static class NamespaceMarker { }
}
