/*
 * Extends the calorimetric cache with titration data: the number of titrations performed, a
 * titrations table fetched on first use, and the pump device entry. InitAll clears the table,
 * finds the pump and reads the count. Device-interface changes find the pump again, and wizard
 * state changes refresh the count.
 */
using System;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
	/// <summary>
	/// Caches titration experiment wizard state for clients.
	/// </summary>
	public class TitrationWizardClientCache : CalorimetricExperimentWizardClientCache
	{
		/// <summary>
		/// A snapshot of the wizard's count, refreshed only in InitAll and on wizard state changes.
		/// </summary>
		int nTitrationsPerformed;
		TableValue titrations;
		Experiment.DeviceInterfaceEntry pumpEntry;

		public TitrationWizardClientCache(TitrationWizard wizard) : base(wizard)
		{
		}

		protected override void InitAll()
		{
			base.InitAll();

			titrations = null;
			InitPumpEntry();
			nTitrationsPerformed = Wizard.TitrationsPerformed;
		}

		/// <summary>
		/// Picks the first entry whose GroupKey is "pump". If none matches, pumpEntry stays null
		/// and both pump getters return null.
		/// </summary>
		private void InitPumpEntry()
		{
			pumpEntry = null;
			foreach(Experiment.DeviceInterfaceEntry entry in GetDeviceInterfaceEntries())
			{
				if (entry.GroupKey == "pump")
				{
					pumpEntry = entry;
					break;
				}
			}
		}

		/// <summary>
		/// Hides the base property. The cast holds because the constructor takes a TitrationWizard.
		/// </summary>
		public new TitrationWizard Wizard
		{
			get
			{
				return (TitrationWizard)base.Wizard;
			}
		}

		protected override void OnDeviceInterfacesChanged(EventArgs e)
		{
			base.OnDeviceInterfacesChanged(e);

			InitPumpEntry();
		}

		protected override void OnWizardStateChanged(EventArgs e)
		{
			base.OnWizardStateChanged(e);

			nTitrationsPerformed = Wizard.TitrationsPerformed;
		}

		public int TitrationsPerformed
		{
			get
			{
				return nTitrationsPerformed;
			}
		}

		public TableValue Titrations
		{
			get
			{
				// Fetched once and then reused. InitAll clears it so the next read fetches it
				// again. If the wizard returns null, every read asks again.
				if (titrations == null)
					titrations = Wizard.Titrations;
				return titrations;
			}
		}

		public IDeviceInterfaceDataAccessor GetPumpAccessor()
		{
			if (pumpEntry != null)
				return pumpEntry.Accessor;
			else
				return null;
		}

		public DeviceInterface GetPumpInterface()
		{
			if (pumpEntry != null)
				return pumpEntry.DeviceInterface;
			else
				return null;
		}
	}
}
