/*
 * Enumerates three kinds of group for device interfaces.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public enum DeviceInterfaceGroupType { Wizard, RunSequence, AdditionalDevices }
}
