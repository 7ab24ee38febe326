/*
 * Declares an empty marker interface; implementers such as FTDIPortHandle supply their own
 * identity.
 */
namespace GaltaVan.LabAssistant.Server.Device 
{
   public interface IPortHandle 
   {
   }
}
