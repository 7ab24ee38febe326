/*
 * Extends the empty port handle interface with a method that creates and returns a ReceiverSocket.
 */
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Server.Device
{
   public interface IEmulatedBinaryPortHandle : IPortHandle
   {
      ReceiverSocket CreateSocket ();
   }
}
