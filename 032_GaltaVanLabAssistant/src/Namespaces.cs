// Namespaces that this part's files import (using directives) but that hold none of their classes;
// the declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Communications { }
namespace GaltaVan.LabAssistant.Data { }
namespace GaltaVan.LabAssistant.DataSets.BaselineFunctions { }
namespace GaltaVan.LabAssistant.DevicePlugins { }
namespace GaltaVan.LabAssistant.Devices.Common { }
namespace GaltaVan.LabAssistant.Devices.DeviceCapabilities { }
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Balances { }
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Common.RunSequence { }
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Common.RunSequence.UI { }
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.DifferentialCalorimeters { }
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.PowerCompensators { }
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.Tasks { }
namespace GaltaVan.LabAssistant.Devices.Instruments { }
namespace GaltaVan.LabAssistant.Experiments.Actions { }
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ControlProgram { }
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ControllerData { }
namespace GaltaVan.LabAssistant.Experiments.Controllers.Common { }
namespace GaltaVan.LabAssistant.Experiments.Titration { }
namespace GaltaVan.LabAssistant.Resources { }
