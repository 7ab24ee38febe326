// The parts import these namespaces (using directives); the declarations let those using directives
// compile where a namespace holds no class.
namespace GaltaVan.Util.StdMath.Function
{
}
namespace GaltaVan.Util.StdMath.Optimizer
{
}
namespace GaltaVan.Util.StdMath.Arithmetic
{
}
namespace GaltaVan.Util.StdMath.DataProcessing
{
}
namespace GaltaVan.Util.StdMath.Matrix
{
}
namespace GaltaVan.Util.StdMath.Statistics
{
}
namespace GaltaVan.Util.StdMath.Symbolic
{
}
namespace GaltaVan.Util.StdMath.Vector
{
}
namespace GaltaVan.Util.NetMath
{
}
