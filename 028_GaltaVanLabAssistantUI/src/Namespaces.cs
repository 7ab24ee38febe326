// Namespaces that part 028's files import without using a class of them.
namespace GaltaVan.LabAssistant.UI.Properties { }
namespace GaltaVan.LabAssistant.UI.Components { }
namespace GaltaVan.LabAssistant.Fitting { }
namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.MetaData { }
namespace GaltaVan.LabAssistant.UI.Wizards { }
