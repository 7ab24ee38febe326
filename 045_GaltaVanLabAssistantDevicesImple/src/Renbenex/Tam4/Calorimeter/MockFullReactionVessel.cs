/*
 * Simulates a vessel that releases injected heat through two first-order stages: injected heat
 * becomes latent, latent heat reacts into a pending pool, and the pending pool is emitted over
 * time. Both public methods lock on the instance, so injections and time steps do not interleave.
 */
using System;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.ComponentLifetime;
using GaltaVan.LabAssistant.ServerCore;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.SimulatedCalorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	public class MockFullReactionVessel : ISimulatedVessel, IMockVessel, IMockHeatProducer
	{
		private double m_heatPerVolume;
		private double m_qLatent;
		private double m_qReactedButNotEmitted;
		/// <summary>
		/// Time constants for the reaction stage and the emission stage, in the same units as dt.
		/// </summary>
		private double m_tauReaction = 4;
		private double m_tauEmission = 9;

		public MockFullReactionVessel( double heatPerVolume )
		{
			this.m_heatPerVolume = heatPerVolume;
		}

		public void Inject( double volume )
		{
			lock( this )
			{
				// Heat is added to what is already latent, so repeated injections add up.
				double deltaHeat = volume * this.m_heatPerVolume;
				this.m_qLatent += deltaHeat;
			}
		}

		public double GetProducedHeat( double dt )
		{
			double producedHeat;

			lock( this )
			{
				// Each stage moves the fraction 1-exp(-dt/tau) of its pool. Example: latent 10
				// with dt 4 and tau 4 reacts about 6.32. A dt of zero moves nothing. Heat only
				// moves between the pools, so the emitted total approaches the injected total.
				double deltaHeatReacted = this.m_qLatent * (1.0 - Math.Exp( -dt/this.m_tauReaction ));
				this.m_qLatent -= deltaHeatReacted;
				this.m_qReactedButNotEmitted += deltaHeatReacted;
				double deltaHeatEmitted = this.m_qReactedButNotEmitted * (1.0 - Math.Exp( -dt/this.m_tauEmission ));
				this.m_qReactedButNotEmitted -= deltaHeatEmitted;
				producedHeat = deltaHeatEmitted;
			}
			return producedHeat;
		}
	}
}
