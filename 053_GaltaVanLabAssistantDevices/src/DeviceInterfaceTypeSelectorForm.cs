using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// The first page of the <see cref="DeviceInterfaceSelectorWizard"/>, shown when its caller wants no
	/// particular interface type: the user chooses one of the registered base interface types
	/// (<see cref="DeviceInterfaceUIManager.getBaseInterfaceTypes"/>), and the wizard then lists the
	/// devices that offer it.
	/// </summary>
	internal class DeviceInterfaceTypeSelectorForm : Form
	{
		private DeviceInterfaceSelectorWizard wizard;
		private IBaseDeviceInterfaceType[] interfaceTypes;
		private Label pageTitle = new Label();
		private ListView typeList = new ListView();
		private ImageList largeImages = new ImageList();

		public DeviceInterfaceTypeSelectorForm(DeviceInterfaceSelectorWizard wizard)
		{
			this.wizard = wizard;
			InitializeComponent();

			interfaceTypes = DeviceInterfaceUIManager.getBaseInterfaceTypes();
			string selectedType = wizard.getInterfaceType();
			for (int i = 0; i < interfaceTypes.Length; i++)
			{
				IBaseDeviceInterfaceType interfaceType = interfaceTypes[i];
				int imageIndex = -1;
				if (interfaceType.LargeImage != null)
				{
					largeImages.Images.Add(interfaceType.LargeImage);
					imageIndex = largeImages.Images.Count - 1;
				}

				ListViewItem item = new ListViewItem(interfaceType.Name, imageIndex);
				typeList.Items.Add(item);
				if (interfaceType.Identifier == selectedType)
					item.Selected = true;
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();

			this.pageTitle.Dock = DockStyle.Top;
			this.pageTitle.Height = 30;
			this.pageTitle.Padding = new Padding(10, 10, 0, 0);
			this.pageTitle.Text = "Choose the type of device interface:";

			this.largeImages.ImageSize = new Size(32, 32);
			this.largeImages.ColorDepth = ColorDepth.Depth24Bit;

			this.typeList.Dock = DockStyle.Fill;
			this.typeList.HideSelection = false;
			this.typeList.MultiSelect = false;
			this.typeList.LargeImageList = this.largeImages;
			this.typeList.View = View.LargeIcon;
			this.typeList.SelectedIndexChanged += new EventHandler(this.typeList_SelectedIndexChanged);

			this.ClientSize = new Size(686, 386);
			this.Controls.Add(this.typeList);
			this.Controls.Add(this.pageTitle);
			this.Name = "DeviceInterfaceTypeSelectorForm";
			this.ResumeLayout(false);
		}

		private void typeList_SelectedIndexChanged(object source, EventArgs e)
		{
			// Clearing the selection on the way to a new one leaves the chosen type as it was.
			if (typeList.SelectedIndices.Count == 1)
				wizard.interfaceIdSelected(interfaceTypes[typeList.SelectedIndices[0]].Identifier);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				largeImages.Dispose();

			base.Dispose(disposing);
		}
	}
}
