/*
 * Implements SolCalListener with empty virtual handlers. A subclass overrides only the readout,
 * button or stirrer callbacks it needs and inherits no-ops for the rest.
 */
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.SecurityCommon;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.SolCal
{
	public class SolCalAdapter : SolCalListener
	{
		public virtual void
		onHeaterReadout(
			double	time,
			double	ad)
		{
		}

		public virtual void
		onBridgeSensorReadout(
			double	time,
			double	ad)
		{
		}

		public virtual void onButtonPressed(double time)
		{
		}

		/// <summary>
		/// Receives the stirrer index and rate, plus an inexactRate flag; all of them are ignored
		/// unless overridden.
		/// </summary>
		public virtual void
		StirrerRate(
			double	time,
			int		indexStirrer,
			float	rpsStirrer,
			bool	inexactRate)
		{
		}
		public virtual void
		StirrerOutput(
			double	time,
			float	outputStirrer1,
			float	outputStirrer2)
		{
		}
	}
}
