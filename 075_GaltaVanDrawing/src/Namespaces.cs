// Namespaces of GaltaVan.Drawing that the parts import but take no class from.
namespace GaltaVan.Drawing.SVG { }
namespace GaltaVan.Drawing.Primitives { }
namespace GaltaVan.Drawing.Requests { }
namespace GaltaVan.Drawing.ColorConversion { }
