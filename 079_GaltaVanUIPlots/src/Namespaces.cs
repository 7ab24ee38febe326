// Namespaces that the parts import without using a class of them.
namespace GaltaVan.UI.Plots.Drawables { }
namespace GaltaVan.Plots { }
namespace GaltaVan.Plots.Axes { }
namespace GaltaVan.Plots.Drawing { }
namespace GaltaVan.UI.Plots.Axes { }
namespace GaltaVan.UI.Plots.Drawing { }
namespace GaltaVan.UI.PlotControl { }
