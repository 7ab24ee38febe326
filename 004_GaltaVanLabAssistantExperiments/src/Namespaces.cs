// Namespaces that this part's files import (using directives) but that hold none of their classes;
// the declarations let those using directives compile.
namespace GaltaVan.LabAssistant.Commands { }
namespace GaltaVan.LabAssistant.Experiments.CommonEvents { }
namespace GaltaVan.LabAssistant.Experiments.CommonReductions { }
namespace GaltaVan.LabAssistant.Experiments.Histories { }
namespace GaltaVan.LabAssistant.Experiments.Schema { }
