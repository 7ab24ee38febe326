/*
 * Declares two callbacks, each taking an IServerDevice: one for a found device and one for a lost
 * device.
 */
namespace GaltaVan.LabAssistant.Server.Device 
{
    using GaltaVan.LabAssistant.Devices;

    public interface IContainerServerDevice 
    {
        void ContainedDeviceFound (IServerDevice device);
        void ContainedDeviceLost (IServerDevice device);
        
    }
}
