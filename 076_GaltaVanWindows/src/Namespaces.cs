// Namespaces that parts import but take no class from, so that their using directives compile.
namespace GaltaVan.Windows { }
namespace GaltaVan.Windows.Forms { }
