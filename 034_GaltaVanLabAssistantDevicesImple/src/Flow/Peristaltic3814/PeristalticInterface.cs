/*
 * Exposes a flow device under the peristaltic3814 type identifier, built either from a live
 * FlowDevice or from recreation data through the base class. Both constructors then call Init,
 * which casts Device to IPeristalticDevice and fails if the device lacks that interface.
 */
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
    public class PeristalticInterface : FlowDeviceInterface
    {
        private IPeristalticDevice peristalticDevice;

        public PeristalticInterface(ServerConnection connection, FlowDevice device)
            : base(connection, device)
        {
            Init();
        }

        public PeristalticInterface(ServerConnection connection, DeviceManager deviceManager, Value recreationData)
            : base(connection, deviceManager, recreationData)
        {
            Init();
        }

        private void Init()
        {
            peristalticDevice = (IPeristalticDevice)Device;
        }

        public override string getTypeIdentifier()
        {
            return "accessory.flowControl.peristaltic3814";
        }
    }
}
