// Namespaces that the parts import but take no class from.
namespace GaltaVan.DataSetSerialization { }
namespace GaltaVan.DataSetSerialization.Binary { }
