// GaltaVan.Rpc: namespaces that files import.
namespace GaltaVan.Rpc { }
namespace GaltaVan.Rpc.Server { }
namespace GaltaVan.Rpc.Internal { }
namespace GaltaVan.Rpc.Lightweight.Internal { }
