// Namespaces that the parts import but take no class from.
namespace GaltaVan.Serialization { }
namespace GaltaVan.DataSetSerialization { }
namespace GaltaVan.DataSetSerialization.Binary { }
