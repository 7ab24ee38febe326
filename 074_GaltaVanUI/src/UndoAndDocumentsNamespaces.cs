// Namespaces that parts import but take no class from, so that their using directives compile.
namespace GaltaVan.UI.Undo { }
namespace GaltaVan.UI.Documents { }
