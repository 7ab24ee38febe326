// The parts import these namespaces (using directives); the declarations let those using directives
// compile where a namespace holds no class.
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
