// The parts import these namespaces (using directives) but take none of their classes from them
// yet; the declarations let those using directives compile.
namespace GaltaVan.Mathematics
{
}
namespace GaltaVan.Mathematics.Linear
{
}
namespace GaltaVan.MathAlgorithms.DataSmoothing
{
}
namespace GaltaVan.Numerics
{
}
namespace GaltaVan.Dynamics
{
}
