// Stand-in for the instrument maker's LysisClient library (device software): the suite's files import
// these namespaces without calling anything in them; each holds only this marker so that the imports resolve.

namespace LysisClient
{
	internal static class NamespaceMarker { }
}

namespace LysisClient.Core
{
	internal static class NamespaceMarker { }
}

namespace LysisClient.HugeHistory
{
	internal static class NamespaceMarker { }
}
