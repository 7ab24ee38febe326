using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Com.Client
{
    /// <summary>
    /// Default adapter for supervisor listener.
    /// </summary>
    /// <remarks>
    /// See the documentation of SequenceVisuals class (in DevicesRunSequencer).
    /// </remarks>
    public class DeviceSupervisorAdapter : DeviceSupervisorListener
    {
        /// <summary>
        /// Empty overrides let subclasses handle only the callbacks they need.
        /// </summary>
        public virtual void setNameCallback(double _time, string name) { }
        public virtual void setShortNameCallback(double _time, string name) { }
    }
}
