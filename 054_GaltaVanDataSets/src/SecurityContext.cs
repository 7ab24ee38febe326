/*
 * Declares SecurityContext as an empty public class.
 */
namespace GaltaVan.DataSets
{
    public class SecurityContext
    {
    }
}
