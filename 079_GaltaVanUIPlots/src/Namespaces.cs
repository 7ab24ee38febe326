// Namespaces that the parts import without using a class of them. GaltaVan.Plot is not declared:
// it would hide the class GaltaVan.UI.Plots.Plot from all GaltaVan code.
namespace GaltaVan.UI.Plots.Drawables { }
namespace GaltaVan.Plots { }
namespace GaltaVan.Plots.Axes { }
namespace GaltaVan.Plots.Drawing { }
namespace GaltaVan.UI.Plots.Axes { }
namespace GaltaVan.UI.Plots.Drawing { }
namespace GaltaVan.UI.PlotControl { }
