/*
 * Holds the fixed capability identifiers for flow-controller devices, each a DeviceCapabilityId
 * built from a constant GUID string. Being static readonly, each is created once and shared by all
 * users, such as CalorimetryCommon_Initializer.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
    public class FlowControllerCapabilityIds
    {
        public static readonly DeviceCapabilityId ReadCurrentRh = new DeviceCapabilityId("{16609900-AF3D-47be-928D-E714424C644F}");
        public static readonly DeviceCapabilityId DefineTotalFlow = new DeviceCapabilityId("{19161213-754C-4147-A62F-1C6BAB91B533}");
        public static readonly DeviceCapabilityId ReadTargetRH = new DeviceCapabilityId("{F3255754-2A6D-4a0d-81E8-225A6C425BEE}");
        public static readonly DeviceCapabilityId SetTargetRH = new DeviceCapabilityId("{5B5476C7-0890-4557-A6E1-3A53759B6A35}");
        public static readonly DeviceCapabilityId ScanRH = new DeviceCapabilityId("{0B8CA724-07AE-460a-A852-6F3148477E9A}");
    }
}
