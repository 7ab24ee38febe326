// Namespaces that this part's files import without taking a class from them.
namespace GaltaVan.Expressions { }
namespace GaltaVan.InterpolationManager { }
namespace GaltaVan.LabAssistant.Fragments { }
namespace GaltaVan.LabAssistant.DocumentWindows { }
