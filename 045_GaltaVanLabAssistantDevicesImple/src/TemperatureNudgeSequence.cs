/*
 * Describes indexed nudge actions, each with an approximate wait and a relative temperature, which
 * a supervisor starts, polls and notifies as actions begin.
 */
using GaltaVan.Util;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.MockBus;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TemperatureNudgeSequence {

		int getNumActions();

		double getApproximateWait(int index);

		double getRelativeTemperature(int index);

		void start();

		bool shouldStartNextAction();

		void actionStarted(int index);

		void stop();
	}
}
