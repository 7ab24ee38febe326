using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>
	/// The channel status of a multi-calorimeter on the status page: the signals of its channels,
	/// filling the control.
	/// </summary>
	public class MiniCalorimetersChannelStatusControl : UserControl {
		private readonly MultiCalSignalsControl signalsControl = new MultiCalSignalsControl();

		public MiniCalorimetersChannelStatusControl(MultiCalorimeterDevice device) {
			signalsControl.Dock = DockStyle.Fill;
			Controls.Add(signalsControl);
			signalsControl.Device = device;
		}
	}

	/// <summary>
	/// The status of a calorimeter on the status page: its name and its current heat flow signal,
	/// read from the device's data through its device cache.
	/// </summary>
	public class CalorimeterStatusControl : UserControl, IValueProvider {
		private readonly CalorimeterDeviceCache deviceCache;
		private readonly Label nameLabel = new Label();
		private readonly SubscriberLabel signalLabel = new SubscriberLabel();

		public CalorimeterStatusControl(TAM3CalorimeterDevice device) {
			deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			Size = new Size(240, 48);
			nameLabel.SetBounds(4, 4, 232, 18);
			nameLabel.Text = device.Name;
			signalLabel.SetBounds(4, 24, 232, 20);
			signalLabel.Format = "000000. p";
			signalLabel.WantedUnit = "W";
			signalLabel.DataSetKey = "volatileData.publicData.currentSignal";
			Controls.Add(nameLabel);
			Controls.Add(signalLabel);
		}

		public Value GetValue(string path) {
			if (!deviceCache.HasValue(path)) {
				return null;
			}
			return deviceCache.GetValue(path);
		}
	}

	/// <summary>A window that holds the panel's command bars, which others add and remove.</summary>
	public interface IBarContainerProvider {
		void AddBar(DevComponents.DotNetBar.Bar bar);
		void RemoveBar(DevComponents.DotNetBar.Bar bar);
	}

	/// <summary>About the system: the program, its version and the computer it runs on.</summary>
	public class SystemInfoForm : Form {
		public SystemInfoForm() {
			Text = "System information";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(360, 150);
			Label info = new Label();
			info.SetBounds(8, 8, 344, 100);
			info.Text = Core.LabAssistantCore.ApplicationName + Environment.NewLine
				+ "Version " + typeof(SystemInfoForm).Assembly.GetName().Version + Environment.NewLine
				+ "Computer " + Environment.MachineName + Environment.NewLine
				+ "Operating system " + Environment.OSVersion + Environment.NewLine
				+ "Runtime " + Environment.Version;
			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.SetBounds(277, 118, 75, 24);
			okButton.DialogResult = DialogResult.OK;
			Controls.Add(info);
			Controls.Add(okButton);
			AcceptButton = okButton;
			CancelButton = okButton;
		}
	}
}
