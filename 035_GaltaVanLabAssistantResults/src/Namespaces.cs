// Namespaces that this part's files import without taking a class from them.
namespace GaltaVan.LabAssistant.SecurityClient { }
namespace GaltaVan.LabAssistant.Datasource { }
