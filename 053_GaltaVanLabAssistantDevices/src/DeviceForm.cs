using System;
using System.Drawing;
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
			// Mono scales a form laid out for its AutoScaleBaseSize (this one's and most control
			// forms' 5 x 13) to its wider font as the form loads, through Scale(dx, dy), which scales
			// the controls on a tab control's pages but not the pages (the tab control sizes them):
			// controls anchored right ended far beyond their page. So the control form is scaled here,
			// by Mono's factors, through Scale(SizeF), and this form, which holds only it, not at all.
			this.AutoScale = false;
			Form controlForm = deviceControl as Form;
			if (controlForm != null)
			{
				if (controlForm.AutoScale)
				{
					Size font = Size.Round(GetAutoScaleSize(controlForm.Font));
					Size laidOut = controlForm.AutoScaleBaseSize;
					controlForm.AutoScale = false;
					controlForm.Scale(new SizeF(font.Width == laidOut.Width ? 1 : font.Width / (float)laidOut.Width + 0.08f,
						font.Height == laidOut.Height ? 1 : font.Height / (float)laidOut.Height + 0.08f));
				}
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
