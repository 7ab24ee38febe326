using System.Collections.Generic;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	/// <summary>
	/// A sub wizard class that is responsible to select the additional devices that the run sequences want in addition to the experiment device interface selectors.
	/// These devices are connected and independant to them of these.
	/// </summary>
	class AdditionalDevicesWizard : SubWizardForm
	{
		/// <summary>
		/// Stores the device group id and its corresponding device interface selector wizards
		/// </summary>
		sealed class WizardEntry
		{
			internal DeviceInterfaceGroup m_group;
			/// <summary>
			/// The device group is matched by reference, and the wizard's Id is its index in
			/// m_deviceWizards.
			/// </summary>
			internal DeviceInterfaceSelectorWizard m_wizard;
			
			internal WizardEntry(DeviceInterfaceGroup group, DeviceInterfaceSelectorWizard wizard)
			{
				m_group = group;
				m_wizard = wizard;
			}
		}

		class WizardListener : IDeviceInterfaceSelectorWizardListener
		{
			AdditionalDevicesWizard m_owner;

			internal WizardListener (AdditionalDevicesWizard owner)
			{
				m_owner = owner;
			}

			#region IDeviceInterfaceSelectorWizardListener Members

			public void SelectionChanged(DeviceInterfaceSelectorWizard source)
			{
				if(m_owner.m_expController != null)
				{
					m_owner.m_expController.SetPendingInterfaces(source.GroupKey, source.getSelectedInterfaces(), source.getSelectionData());
				}
			}

			#endregion
		}

		internal AdditionalDevicesWizard(ExperimentController expController)
		{
			m_expController = expController;
		}

		/// <summary>
		/// Checks if there already is a device interface selector wizard for the device interface group indicated by devGroup. If not one is created. 
		/// The method also updates the wizard's properties.
		/// </summary>
		/// <param name="devGroup"></param>
		/// <param name="wantedCapabilities">The device capabilities wanted from the selected device interface, if null the ones from devGroup are used.</param>
		internal void AddDeviceGroup(DeviceInterfaceGroup devGroup, DeviceCapabilityId[] wantedCapabilities)
		{
			WizardEntry entry = null;
			
			foreach(WizardEntry cur in m_deviceWizards)
			{
				if(cur.m_group == devGroup)
				{
					entry = cur;
					break;
				}
			}

			if(entry == null)			// No selector wizard existed so we create one
			{
				DeviceInterfaceSelectorWizard wizard = new DeviceInterfaceSelectorWizard(new WizardListener(this));
				// The Id equals the list index, so m_currentPage can index both the pages and
				// m_deviceWizards.
				wizard.Id = m_deviceWizards.Count;
				wizard.GroupKey = devGroup.GroupKey;
				wizard.DeviceInterfaceDescription = devGroup.Description;
				wizard.AllowEmptySelection = m_expController.IsCustomizing;

				entry = new WizardEntry(devGroup, wizard);

				m_deviceWizards.Add(entry);
				AddSubWizard(wizard);
			}

			// Update the wizard specific properties.
			
			if(wantedCapabilities != null)
			{
				entry.m_wizard.setWantedCapabilities(wantedCapabilities);
			}
			else
			{
				entry.m_wizard.setWantedCapabilities(devGroup.GetWantedCapabilities());
			}

			entry.m_wizard.WantedInterfaceTypeId = devGroup.InterfaceTypeId;
			entry.m_wizard.MultiSelect = devGroup.MultiSelect;
			entry.m_wizard.WantedLock = devGroup.RequestLock;

		}

		#region Overriden methods

		public override void Next()
		{
			// The current group's pending selection is committed before leaving the page. On the
			// last page only this commit happens and the page stays the same.
			if(m_currentPage >= 0 && m_expController != null)
			{
				m_expController.AddPendingDeviceInterfaceGroupInterfaces(m_deviceWizards[m_currentPage].m_group.GroupKey);
			}
			
			if(m_currentPage < (m_deviceWizards.Count - 1))
			{
				m_currentPage++;
				ShowPage(m_currentPage, WizardDirection.Forward);
			}
		}

		
		public override bool NextEnabled
		{
			get
			{
				return (m_currentPage < m_deviceWizards.Count - 1);
			}
		}

		public override bool FinishEnabled
		{
			get
			{
				return (m_currentPage == m_deviceWizards.Count - 1);
			}
		}

		public override bool IsFirstPage
		{
			get
			{
				return m_currentPage == 0;
			}
		}

		public override bool IsLastPage
		{
			get
			{
				return FinishEnabled;
			}
		}

		public override void Start()
		{
			if(m_deviceWizards.Count > 0)
			{
				m_currentPage = 0;
				ShowPage(m_currentPage, WizardDirection.Forward);
			}
		}

		/// <summary>
		/// Re-entering from a later step goes to the last page, backward. With no groups
		/// m_currentPage becomes -1 and nothing is shown.
		/// </summary>
		public override void Reanimate()
		{
			m_currentPage = m_deviceWizards.Count - 1;
			if(m_currentPage >= 0)
				ShowPage(m_currentPage, WizardDirection.Backward);
		}

		public override void Finish()
		{
			if(m_currentPage >= 0 && m_expController != null)
			{
				m_expController.AddPendingDeviceInterfaceGroupInterfaces(m_deviceWizards[m_currentPage].m_group.GroupKey);
			}
		
			base.Finish();
		}

		public override void ShowPage(int pageId, WizardDirection direction)
		{
			// Going backward removes the interfaces that were already applied for the page's
			// group, so they can be chosen again.
			if(direction == WizardDirection.Backward && m_expController != null)
			{
				m_expController.RemoveSelectorInterfaces(m_deviceWizards[pageId].m_group.GroupKey);
			}

			base.ShowPage(pageId, direction);
		}

		#endregion

		ExperimentController m_expController;
			
		List<WizardEntry> m_deviceWizards = new List<WizardEntry>();

		/// <summary>
		/// The value -1 means no page has been shown yet. Next and Finish then skip the commit.
		/// </summary>
		int m_currentPage = -1;
	}
}
