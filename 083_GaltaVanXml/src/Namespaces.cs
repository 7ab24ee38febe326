// Namespaces that the parts import but take no class from.
namespace GaltaVan.Xml { }
namespace GaltaVan.Xml.Serialization { }
