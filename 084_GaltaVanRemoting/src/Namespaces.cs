// GaltaVan.Remoting: imported by files that take no class from it yet.
namespace GaltaVan.Remoting { }
namespace GaltaVan.Remoting.Channels { }
