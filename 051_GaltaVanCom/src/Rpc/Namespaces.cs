// GaltaVan.Com.Rpc: namespaces that files import.
namespace GaltaVan.Com.Rpc { }
namespace GaltaVan.Com.Rpc.CHandlers { }
