/*
 * Serves the supervisor RPC calls for one ServerDevice by reading and writing its IdDevice, Name
 * and ShortName.
 */
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Server.Device
{
    public class DeviceSupervisorServer : DeviceSupervisorServerRPC
    {
        private ServerDevice serverDevice;

        public DeviceSupervisorServer(ServerDevice serverDevice, ReceiverSocket receiver) : base(receiver)
        {
            // Assigned after the base constructor registers the functions; the invokers call these
            // overrides only when a request arrives.
            this.serverDevice = serverDevice;
        }


        public override string getIdDevice()
        {
            return serverDevice.IdDevice;
        }


        public override void setName(string name)
        {
            serverDevice.Name = name;
        }


        public override string getName()
        {
            return serverDevice.Name;
        }


        public override void setShortName(string name)
        {
            serverDevice.ShortName = name;
        }


        public override string getShortName()
        {
            return serverDevice.ShortName;
        }
    }
}
