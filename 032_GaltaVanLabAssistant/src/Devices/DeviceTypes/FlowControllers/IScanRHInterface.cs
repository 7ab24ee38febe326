/*
 * Combines setting and reading a target RH with scans to a target over a duration. A scan can also
 * be resumed from a known start time and endpoints. Scan start, end and abort are raised as
 * events, and the abort event carries no scan data.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
	public interface IScanRHInterface : ISetTargetRHInterface, IReadTargetRHInterface
	{
		void ScanToRH(double targetRH, double duration);

		void ResumeRHScan(AbsTime timeStartScan, double startRH, double endRH, double duration);

		double ApproximateShortestScanDuration(double startTemperature, double endTemperature);

		ScanData CurrentScan { get; }

		event ScanEventHandler ScanStarted;

		event ScanEventHandler ScanEnded;

		event System.EventHandler ScanAborted;
	} // IScanRHInterface
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
