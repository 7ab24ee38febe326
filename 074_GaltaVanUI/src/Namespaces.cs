// Namespaces of GaltaVan.UI that the parts import but take no class from.
namespace GaltaVan.UI.Widgets { }
namespace GaltaVan.UI.DataSets { }
namespace GaltaVan.UI.DataModel { }
namespace GaltaVan.UI.Controls { }
namespace GaltaVan.UI.Common { }
namespace GaltaVan.UI.Dialogs { }
namespace GaltaVan.UI.Filters { }
namespace GaltaVan.UI.Design { }
namespace GaltaVan.UI.Viewers.Docking { }
namespace GaltaVan.UI.ObjectEditing { }
namespace GaltaVan.UI.TableParts { }
namespace GaltaVan.UI.Embedded { }
namespace GaltaVan.UI.DocumentControl { }
