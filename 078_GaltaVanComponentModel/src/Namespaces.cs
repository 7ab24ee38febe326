// Namespaces that parts import but take no class from, so that their using directives compile.
namespace GaltaVan.ComponentModel { }
namespace GaltaVan.ComponentModel.UI { }
namespace GaltaVan.ComponentModel.Design { }
