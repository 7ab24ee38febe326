// Namespaces that the parts import but take no class from.
namespace GaltaVan.Documents.Local { }
namespace GaltaVan.Documents.Db { }
namespace GaltaVan.Documents.Std { }
namespace GaltaVan.Documents.Models { }
namespace GaltaVan.Documents.Common { }
namespace GaltaVan.Documents.Rtf { }
namespace GaltaVan.Export { }
namespace GaltaVan.Export.Core { }
namespace GaltaVan.Export.Summary { }
namespace GaltaVan.ImportExport { }
namespace GaltaVan.Archival { }
namespace GaltaVan.Storage { }
namespace GaltaVan.Persistence { }
namespace GaltaVan.LabAssistant.Documents { }
namespace GaltaVan.LabAssistant.Documents.DocumentTypes { }
