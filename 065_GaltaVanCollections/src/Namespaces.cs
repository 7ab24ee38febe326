// The parts import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile.
namespace GaltaVan.Collections.Generic
{
}
namespace GaltaVan.Collections.ReadOnly
{
}
namespace GaltaVan.Collections.Specialized
{
}
namespace GaltaVan.Collections.Design
{
}
