/*
 * Declares the callback set for a pump accessory box: move requests and results, user
 * intervention, direction and limits, position, stirrer rates and outputs, and counts of
 * communication errors by kind. Two internal delegates carry stirrer output and rate events with
 * their event-args types.
 */
using GaltaVan.Com;
using GaltaVan.Com.Event;
using GaltaVan.Com.Socket;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	public interface LundPumpListener
	{
		void MovePumpCallback( double _time, int nTicks, float timePerMM );
		void UserIntervention(int motion);
		void PumpMovement(int direction);
		void PumpLimitReached(bool upperLimit, int position);
		void PumpPosition(double time, int position);
		void MoveCompleted(double time, int nTicks);
		void MoveAborted(double time);
		void StirrerRate(double time, int indexStirrer, float rpsStirrer, bool inexactRate);
		void StirrerOutput(double time, float outputStirrer1, float outputStirrer2);
		/// <summary> Report accbox communication errors </summary>
		void ComErrorReport(int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets, int nBad485Checksums, int nBadTransporterChecksums, int nMissedPackets);
	}

	internal delegate void StirrerOutputEventHandler(object sender, StirrerOutputEventArgs e);
	internal delegate void StirrerRateEventHandler(object sender, StirrerRateEventArgs e);
}
