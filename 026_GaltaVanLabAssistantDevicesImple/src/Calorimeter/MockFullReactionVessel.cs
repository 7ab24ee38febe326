/*
 * Simulates a reaction vessel whose injected heat passes through two first-order stages, reaction
 * then emission, so the emitted heat rises and then decays smoothly. Inject and GetProducedHeat
 * lock the same object, so an injection from another thread never interleaves with a step.
 */
using System;
using IMockHeatProducer = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter.IMockHeatProducer;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class MockFullReactionVessel : ISimulatedVessel, GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.IMockVessel, IMockHeatProducer
	{
		private double m_heatPerVolume;

		public MockFullReactionVessel(double heatPerVolume)
		{
			m_heatPerVolume = heatPerVolume;
		}			

		public void Inject(double volume)
		{
			lock(this)
			{
				double qAdded = volume * m_heatPerVolume;
				m_qLatent += qAdded;
			}
		}

		#region IMockHeat Members

		public double GetProducedHeat(double dt)
		{
			lock(this)
			{
				// With dt 1 and tau 4, 1-e^-0.25 ≈ 0.22 of the latent heat reacts per step; the
				// emitted totals approach the injected heat over many steps.
				double q = m_qLatent * (1 - Math.Exp(-dt/m_tauReaction));
				m_qLatent -= q;
				m_qReactedButNotEmitted += q;

				double qEmitted = m_qReactedButNotEmitted * (1 - Math.Exp(-dt/m_tauEmission));
				m_qReactedButNotEmitted -= qEmitted;
				return qEmitted;
			}
		}

		#endregion

		private double m_qLatent;
		private double m_qReactedButNotEmitted;

		private double m_tauReaction = 4.0;
		private double m_tauEmission = 9.0;
	}
	
}
