// Namespaces that this part's files import without taking a class from them.
namespace GaltaVan.LabAssistant.Dom { }
namespace GaltaVan.LabAssistant.DomReader { }
