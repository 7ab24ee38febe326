// The parts import these GaltaVan.Util namespaces (using directives) but use none of their classes;
// the declarations let those using directives compile.
namespace GaltaVan.Util.Xml
{
}
namespace GaltaVan.Util.Generator
{
}
namespace GaltaVan.Util.TextConvert
{
}
namespace GaltaVan.Util.ExceptionTraceSupport
{
}
namespace GaltaVan.Util.Checksums
{
}
namespace GaltaVan.Util.ClassUtil
{
}
namespace GaltaVan.Util.Color
{
}
namespace GaltaVan.Util.CGen
{
}
namespace GaltaVan.Util.NumericInterOp
{
}
namespace GaltaVan.Util.Physics.Units
{
}
namespace GaltaVan.Util.ObjectModel
{
}
namespace GaltaVan.Util.Exceptions
{
}
namespace GaltaVan.Util.Utilities
{
}
namespace GaltaVan.Util.Logging
{
}
namespace GaltaVan.Util.Serialization
{
}
namespace GaltaVan.Util.DataSets
{
}
namespace GaltaVan.Util.Filter
{
}
namespace GaltaVan.Util.Mathematics
{
}
