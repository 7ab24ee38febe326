// The parts import these namespaces (using directives) but use none of their classes; the
// declarations let those using directives compile.
namespace GaltaVan.Logging
{
}
namespace GaltaVan.Diagnostics.Collections
{
}
