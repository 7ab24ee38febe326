// GaltaVan.Remoting: imported by files that take no class from it.
namespace GaltaVan.Remoting { }
namespace GaltaVan.Remoting.Channels { }
