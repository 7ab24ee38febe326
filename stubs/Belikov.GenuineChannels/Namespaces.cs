// Stand-in for Belikov.GenuineChannels (the remoting library): namespaces that the suite's files
// import without calling anything in them; each holds only this marker so that the imports resolve.
namespace Belikov.GenuineChannels.GenuineHttp
{
	internal static class NamespaceMarker { }
}

namespace Belikov.GenuineChannels.Streaming
{
	internal static class NamespaceMarker { }
}
