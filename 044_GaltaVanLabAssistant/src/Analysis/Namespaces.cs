// Namespaces that the analysis, results and GaltaVan files of this part import without using a
// class of them; the declarations let those using directives compile.
namespace GaltaVan.LabAssistant.ANASVC
{
}
namespace GaltaVan.LabAssistant.Administration
{
}
namespace GaltaVan.LabAssistant.Alg
{
}
namespace GaltaVan.LabAssistant.Developer
{
}
namespace GaltaVan.LabAssistant.DevicesClient
{
}
namespace GaltaVan.LabAssistant.Session
{
}
namespace GaltaVan.LabAssistant.Analysis.Calibration
{
}
namespace GaltaVan.LabAssistant.Analysis.Calorimetric
{
}
namespace GaltaVan.LabAssistant.Analysis.Calorimetry.Differentiation
{
}
namespace GaltaVan.LabAssistant.Analysis.Calorimetry.ThermalModel
{
}
namespace GaltaVan.LabAssistant.Analysis.ExperimentCore
{
}
namespace GaltaVan.LabAssistant.Analysis.Fit
{
}
namespace GaltaVan.LabAssistant.Analysis.Heat
{
}
namespace GaltaVan.LabAssistant.Core.DataSets.Experiments
{
}
namespace GaltaVan.LabAssistant.Experiments.Analysis
{
}
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Balance
{
}
namespace GaltaVan.LabAssistant.Reports.Calorimetry.Heat
{
}
namespace GaltaVan.LabAssistant.Results.Reports
{
}
