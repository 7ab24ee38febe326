using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// The document form that shows a device's control form (the control registered for its device
	/// type, see <see cref="DeviceUIManager.CreateDeviceControlForm"/>) in the main window, titled
	/// with the device's full name.
	/// </summary>
	public class DeviceForm : DocumentForm
	{
		private Device device;
		private DeviceCache deviceCache;

		public DeviceForm(Device device, Control deviceControl)
		{
			this.device = device;
			this.deviceCache = DeviceCacheManager.GetDeviceCache(device);

			// The device types' control forms are forms: each is shown inside this one, frameless.
			Form controlForm = deviceControl as Form;
			if (controlForm != null)
			{
				controlForm.TopLevel = false;
				controlForm.FormBorderStyle = FormBorderStyle.None;
				controlForm.Visible = true;
			}
			deviceControl.Dock = DockStyle.Fill;
			this.Controls.Add(deviceControl);

			this.Text = deviceCache.FullName;
			deviceCache.NameChanged += new DeviceNameEventHandler(deviceCache_NameChanged);
		}

		/// <summary>
		/// The device that this form controls.
		/// </summary>
		public Device Device
		{
			get { return device; }
		}

		private void deviceCache_NameChanged(object source, DeviceNameEventArgs e)
		{
			// The cache hears of the change on the main thread, the form's.
			this.Text = e.FullName;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				deviceCache.NameChanged -= new DeviceNameEventHandler(deviceCache_NameChanged);

			base.Dispose(disposing);
		}
	}
}
