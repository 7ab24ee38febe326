// Namespaces that part 060 imports without using a class of them; the declarations let those
// using directives compile. GaltaVan.LabAssistant.Model and the Plot namespaces that some files
// import are not declared: they would hide the Model and Plot classes from GaltaVan code, and
// those using lines are dropped instead.
namespace LabAssistant { }
namespace LabAssistant.UI.PropertyControls { }
namespace GaltaVan.LabAssistant.Reporting { }
namespace GaltaVan.LabAssistant.Reporting.Documents { }
namespace GaltaVan.LabAssistant.Report.SpreadsheetModel { }
namespace GaltaVan.LabAssistant.Report.Layout { }
namespace GaltaVan.LabAssistant.Report.Common { }
namespace GaltaVan.LabAssistant.Analysis.Common { }
namespace GaltaVan.LabAssistant.Analysis.Layouts { }
namespace GaltaVan.LabAssistant.Analysis.Test { }
namespace GaltaVan.LabAssistant.UI.DataGridControls { }
namespace GaltaVan.LabAssistant.UI.Graph { }
namespace GaltaVan.LabAssistant.Base { }
namespace GaltaVan.LabAssistant.Core.WorkBooks { }
namespace GaltaVan.LabAssistant.Core.DataSets.Helpers { }
