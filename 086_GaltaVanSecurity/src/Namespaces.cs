// GaltaVan.Security: namespaces that files import.
namespace GaltaVan.Security { }
namespace GaltaVan.Security.Impl { }
