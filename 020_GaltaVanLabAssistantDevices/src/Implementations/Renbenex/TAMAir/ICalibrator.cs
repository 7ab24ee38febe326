/*
 * Contract for a running calibration: stop it, check whether it is active, and estimate its
 * remaining duration.
 */
using System.Security.Permissions;
using System.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    internal interface ICalibrator
    {
        void Stop();
        bool IsActive { get; }

        double ApproxRemainingDuration { get; }
    }
}
