/*
 * Declares a parameterless Open and Close pair, neither returning a value.
 */
namespace GaltaVan.LabAssistant.Server.Server 
{
    public interface IDoorMetaphor 
    {
       void Open();
       void Close();
    }
}
