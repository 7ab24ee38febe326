using System;
using System.Windows.Forms;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// The TAM Air instrument's picture on which an experiment picks its calorimeter channels
	/// (TAMAirCalorimeterDeviceSelector shows it). A channel the user may not use with the wanted
	/// lock, or one that another interface already holds, cannot be picked; a locked channel shows
	/// as in use.
	/// </summary>
	internal class TAMAirCalorimeterSelectorForm : Form
	{
		internal TAMAirCalorimeterSelector calorimeterSelector;

		internal TAMAirCalorimeterSelectorForm(TAMAirDevice device, bool multiSelect,
			DeviceInterfaceLockType wantedLock, int[] excludeChannels)
		{
			TAMAirDeviceCache deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			FormBorderStyle = FormBorderStyle.None;
			Text = device.Name;

			calorimeterSelector = new TAMAirCalorimeterSelector();
			calorimeterSelector.Init(device.GetCalorimeterType());
			calorimeterSelector.SelectionMode = multiSelect ? GaltaVan.UI.ElementSelectionMode.Multiple : GaltaVan.UI.ElementSelectionMode.Single;

			ReaderWriterLockState[] lockStates = deviceCache.GetChannelLockStates();
			bool[] available = (wantedLock == DeviceInterfaceLockType.Write) ?
				deviceCache.GetCanChangeChannelSettings() : deviceCache.GetCanViewChannels();
			for (int i = 0; i < device.NumCalorimeters; i++)
			{
				CalorimeterState state = CalorimeterState.Normal;
				if (i >= available.Length || i >= lockStates.Length)
					state = CalorimeterState.NotInstalled;
				else if (!available[i] || (excludeChannels != null && Array.IndexOf(excludeChannels, i) >= 0))
					state = CalorimeterState.NotUsable;
				else if (lockStates[i] != ReaderWriterLockState.Unlocked)
					state = (wantedLock == DeviceInterfaceLockType.Write || lockStates[i] == ReaderWriterLockState.WriteLocked) ?
						CalorimeterState.InUse : CalorimeterState.InUseAvailable;
				calorimeterSelector.SetCalorimeterState(i, state);
			}

			calorimeterSelector.Location = new System.Drawing.Point(0, 0);
			Controls.Add(calorimeterSelector);
			ClientSize = calorimeterSelector.Size;
		}
	}
}
