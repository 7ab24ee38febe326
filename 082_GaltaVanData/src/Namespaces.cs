// Namespaces that the parts import but take no class from.
namespace GaltaVan.Data { }
namespace GaltaVan.Data.Odbc { }
namespace GaltaVan.Data.SqlClient { }
