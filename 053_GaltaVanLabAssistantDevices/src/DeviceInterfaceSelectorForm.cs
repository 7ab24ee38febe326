/*
 * A wizard page that lists usable devices, shows the chosen device's interface selector (or an
 * explanatory label) on the right, and lets the user pick the device lock. showDeviceList fills
 * the list, selects the given entry and passes that entry's selector, if any, to setSelector.
 * Clicks on the list report the selected index back through wizard.deviceSelected, and the lock
 * radio buttons write wizard.WantedLock. updatePanelSizes splits mainPanel between the list and
 * the selector panel; it runs when the handle is created, on resize and after each list refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Viewers;
using GaltaVan.Viewers.Wfc;
using GaltaVan.LabAssistant.Core;


namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Lets the user choose a device interface and the wanted device lock.
	/// </summary>
	internal class DeviceInterfaceSelectorForm : Form
	{
		/// <summary>
		/// Supplies the small image list given to deviceList; showDeviceList passes the value from
		/// addImage to each ListViewItem as its image.
		/// </summary>
		private ImageListBuilder builder = new ImageListBuilder(16, 16, System.Drawing.Color.White);
		private DeviceInterfaceSelectorWizard wizard;
		private Panel mainPanel = new Panel();
		private Panel devicePanel = new Panel();
		private ListView deviceList = new ListView();
		private Label label1 = new Label();
		private Panel selectorPanel = new Panel();
		private IDeviceInterfaceSelector selector;
		private PanelViewContext selectorViewContext;
		private Label noDeviceLabel = new Label();
		private Panel panel1 = new Panel();
		private Label pageTitle = new Label();
		private ColumnHeader columnHeader1 = new ColumnHeader();
		private GroupBox groupBox1 = new GroupBox();
		private Panel lockPanel = new Panel();
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2 = new System.Windows.Forms.Label();
		private System.Windows.Forms.RadioButton readLockButton;
		private System.Windows.Forms.RadioButton noLockButton = new System.Windows.Forms.RadioButton();
		private System.Windows.Forms.RadioButton writeLockButton;
		private System.Windows.Forms.Label label4 = new System.Windows.Forms.Label();
		private System.Windows.Forms.GroupBox groupBox2 = new System.Windows.Forms.GroupBox();
		private DevExpress.XtraEditors.LabelControl noSelectorLabel;
		/// <summary>
		/// True only while the constructor checks the radio button matching wizard.WantedLock, so
		/// lockButton_checkedChanged does not write that value back to the wizard.
		/// </summary>
		private bool settingLock;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DeviceInterfaceSelectorForm(DeviceInterfaceSelectorWizard wizard,
			bool showLockPanel)
		{
			this.wizard = wizard;
			InitializeComponent();

			selectorViewContext = new PanelViewContext(selectorPanel);
			// Assigned once here, so images that showDeviceList adds later through the builder
			// appear in the list.
			deviceList.SmallImageList = builder.getImageList();
            
            // With the lock panel hidden, no radio button is checked and settingLock stays false.
            if (!showLockPanel)
            {
                lockPanel.Visible = false;
                return;
            }

			settingLock = true;

			// For any value other than these three, no radio button is checked.
			switch (wizard.WantedLock)
			{
				case DeviceInterfaceLockType.Read:
					readLockButton.Checked = true;
					break;
				case DeviceInterfaceLockType.Write:
					writeLockButton.Checked = true;
					break;
				case DeviceInterfaceLockType.NoLock:
					noLockButton.Checked = true;
					break;
			}

			settingLock = false;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Gives devicePanel the left half, rounded up, and selectorPanel the rest; for a client
		/// width of 633, halfWidth is 317 and the selector is 316 wide starting at x 317. If the
		/// device list is hidden, the selector fills mainPanel. Nothing is sized before the window
		/// handle exists.
		/// </summary>
		void updatePanelSizes()
		{
			if (IsHandleCreated)
			{
				Size newClientSize = this.mainPanel.ClientSize;
				if (this.devicePanel.Visible)
				{
					int halfWidth = (newClientSize.Width + 1)/2;
					this.devicePanel.Size = new Size(halfWidth, newClientSize.Height);
					this.selectorPanel.SetBounds(halfWidth, 0, newClientSize.Width - halfWidth, newClientSize.Height);
				}
				else
				{
					this.selectorPanel.SetBounds(0, 0, newClientSize.Width, newClientSize.Height);
				}
			}
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);

			updatePanelSizes();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);

			updatePanelSizes();
		}

		/// <summary>
		/// Hides the previous selector before showing the new one in selectorViewContext. On null,
		/// the view context is cleared and a centred label names the wizard's interface type.
		/// </summary>
		internal void setSelector(IDeviceInterfaceSelector selector)
		{
			// Hide the selector, if one has been assigned.
			if (this.selector != null)
			{
			    this.selector.hide();
			}

			this.selector = selector;
			if (selector != null)
			{
				selector.show(selectorViewContext);
				return;
			}
			
			try
			{
				selectorViewContext.showViewer(null);

				string messageFormat;
                // No selected item means the user still has to pick a device; otherwise the
                // selected device needs no further selection.
                if(deviceList.SelectedItems.Count == 0)
                    messageFormat = LabAssistantResources.GetDefaultString("ds_chooseSelector");
                else
				    messageFormat = LabAssistantResources.GetDefaultString("ds_noSelectorNeeded");
                String interfaceTypeName = DeviceInterfaceUIManager.getNameOfInterfaceType(
				    wizard.getInterfaceType());

				String message = String.Format(messageFormat, interfaceTypeName);

                this.noSelectorLabel.Text = message;
                // Centres the label horizontally; a 346-wide panel and a 268-wide label give Left
                // 39.
                this.noSelectorLabel.Left = (selectorPanel.Width - noSelectorLabel.Width) / 2;
				
				selectorPanel.Controls.Add(noSelectorLabel);

			}
			catch (IllegalViewContextException ex)
			{
				// A view context failure is passed to Unexpected.exception instead of escaping
				// from setSelector.
				Unexpected.exception(ex);
			}

		}

		/// <summary>
		/// selectedDeviceIndex must be below the list's count or be negative; a negative index
		/// leaves nothing selected and no selector shown.
		/// </summary>
		internal void showDeviceList(List<UsableSelectorDevice> usableSelectorDevices,
			bool requestedDeviceInterfaceTypeAvailable, int selectedDeviceIndex)
		{
			String deviceInterfaceDesc = wizard.DeviceInterfaceDescription;

			String pageTitleFormat = LabAssistantResources.GetDefaultString(
				"dw_ChooseInterface");
			String pageTitleText = String.Format(pageTitleFormat, deviceInterfaceDesc);
			pageTitle.Text = pageTitleText;

			deviceList.Items.Clear();

			bool noDevices = usableSelectorDevices.Count == 0;
			if (noDevices)
			{
				if (requestedDeviceInterfaceTypeAvailable)
				{
					noDeviceLabel.Text = "No device with the necessary capabilities is currently available.";
				}
				else
				{
					noDeviceLabel.Text = "No device of the necessary type is connected.";
				}
			}

			noDeviceLabel.Visible = noDevices;
			mainPanel.Visible = !noDevices;

			// A list whose single entry carries its own selector is not shown; that selector then
			// uses the full width.
			bool showDeviceList = true;
			if (usableSelectorDevices.Count == 1)
			{
				UsableSelectorDevice usableDevice = usableSelectorDevices[0];
				if (usableDevice is DeviceInterfaceSelectorData)
				{
					showDeviceList = false;
				}
			}

			if (showDeviceList)
			{
				
				for (int i = 0; i < usableSelectorDevices.Count; ++i)
				{
					UsableSelectorDevice usableDevice = usableSelectorDevices[i];

					String name = null;
					if (usableDevice is DeviceInterfaceFactoryData)
					{
						DeviceInterfaceFactoryData deviceInterfaceFactoryData =
							(DeviceInterfaceFactoryData) usableDevice;

						name = deviceInterfaceFactoryData.Factory.GetInterfaceName(
							deviceInterfaceFactoryData.Device,
							deviceInterfaceFactoryData.SubIdDeviceInterface);
					}
						
					// Falls back to the device's names; a short name "A" and name "B" give "A[B]",
					// and an empty short name gives just the name.
					if (name == null)
					{
						if (usableDevice.Device.ShortName != null
							&& usableDevice.Device.ShortName.Length > 0)
						{
							name = string.Format("{0}[{1}]", usableDevice.Device.ShortName, usableDevice.Device.Name);
						}
						else
						{
							name = usableDevice.Device.Name;
						}
					}
					
					ListViewItem item = new ListViewItem(name, builder.addImage(
						DeviceUIManager.GetSmallImage(usableDevice.Device)));

					deviceList.Items.Add(item);

					// Setting Selected here does not raise the Click handler, so the wizard is not
					// told of this selection again.
					if (selectedDeviceIndex == i)
						item.Selected = true;
				}

			}

			IDeviceInterfaceSelector newSelector = null;
			if (selectedDeviceIndex >= 0)
			{

				UsableSelectorDevice usableDevice =
					usableSelectorDevices[selectedDeviceIndex];

				if (usableDevice is DeviceInterfaceSelectorData)
				{
					newSelector = ((DeviceInterfaceSelectorData) usableDevice).Selector;
				}
			}

			// Runs after the items and selection are set, because setSelector reads
			// deviceList.SelectedItems to choose its message.
			setSelector(newSelector);

			// Visibility is set before updatePanelSizes, which lays out the panels according to
			// devicePanel.Visible.
			this.devicePanel.Visible = showDeviceList;
			updatePanelSizes();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.deviceList = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.label4 = new System.Windows.Forms.Label();
            this.readLockButton = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.noLockButton = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pageTitle = new System.Windows.Forms.Label();
            this.devicePanel = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lockPanel = new System.Windows.Forms.Panel();
            this.writeLockButton = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.noDeviceLabel = new System.Windows.Forms.Label();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.selectorPanel = new System.Windows.Forms.Panel();
            this.noSelectorLabel = new DevExpress.XtraEditors.LabelControl();
            this.panel1.SuspendLayout();
            this.devicePanel.SuspendLayout();
            this.lockPanel.SuspendLayout();
            this.mainPanel.SuspendLayout();
            this.selectorPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // deviceList
            // 
            this.deviceList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.deviceList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.deviceList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.deviceList.HideSelection = false;
            this.deviceList.Location = new System.Drawing.Point(10, 30);
            this.deviceList.Name = "deviceList";
            this.deviceList.Size = new System.Drawing.Size(262, 280);
            this.deviceList.TabIndex = 0;
            this.deviceList.Text = "listView1";
            this.deviceList.UseCompatibleStateImageBehavior = false;
            this.deviceList.View = System.Windows.Forms.View.Details;
            this.deviceList.Click += new System.EventHandler(this.deviceList_click);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "columnHeader1";
            this.columnHeader1.Width = 280;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(214, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(194, 34);
            this.label4.TabIndex = 2;
            this.label4.Text = "Prevents other experiments from changing device settings.";
            // 
            // readLockButton
            // 
            this.readLockButton.Location = new System.Drawing.Point(198, 2);
            this.readLockButton.Name = "readLockButton";
            this.readLockButton.Size = new System.Drawing.Size(198, 23);
            this.readLockButton.TabIndex = 0;
            this.readLockButton.Text = "Read lock wanted";
            this.readLockButton.CheckedChanged += new System.EventHandler(this.lockButton_checkedChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(112, 14);
            this.label1.TabIndex = 1;
            this.label1.Text = "Look in/use:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(20, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(180, 48);
            this.label2.TabIndex = 3;
            this.label2.Text = "If no device lock is obtained then other experiments can use the device and chang" +
                "e its settings";
            // 
            // noLockButton
            // 
            this.noLockButton.Location = new System.Drawing.Point(4, 2);
            this.noLockButton.Name = "noLockButton";
            this.noLockButton.Size = new System.Drawing.Size(152, 23);
            this.noLockButton.TabIndex = 1;
            this.noLockButton.Text = "No device lock wanted";
            this.noLockButton.CheckedChanged += new System.EventHandler(this.lockButton_checkedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.pageTitle);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(632, 30);
            this.panel1.TabIndex = 1;
            this.panel1.Text = "panel1";
            // 
            // pageTitle
            // 
            this.pageTitle.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
            this.pageTitle.Location = new System.Drawing.Point(10, 10);
            this.pageTitle.Name = "pageTitle";
            this.pageTitle.Size = new System.Drawing.Size(406, 18);
            this.pageTitle.TabIndex = 0;
            this.pageTitle.Text = "Choose <unknown interface>";
            // 
            // devicePanel
            // 
            this.devicePanel.Controls.Add(this.groupBox1);
            this.devicePanel.Controls.Add(this.label1);
            this.devicePanel.Controls.Add(this.deviceList);
            this.devicePanel.Location = new System.Drawing.Point(0, 0);
            this.devicePanel.Name = "devicePanel";
            this.devicePanel.Size = new System.Drawing.Size(278, 314);
            this.devicePanel.TabIndex = 0;
            this.devicePanel.Text = "panel2";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Location = new System.Drawing.Point(276, -8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(2, 320);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            // 
            // lockPanel
            // 
            this.lockPanel.Controls.Add(this.writeLockButton);
            this.lockPanel.Controls.Add(this.label3);
            this.lockPanel.Controls.Add(this.groupBox2);
            this.lockPanel.Controls.Add(this.readLockButton);
            this.lockPanel.Controls.Add(this.label4);
            this.lockPanel.Controls.Add(this.label2);
            this.lockPanel.Controls.Add(this.noLockButton);
            this.lockPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lockPanel.Location = new System.Drawing.Point(0, 320);
            this.lockPanel.Name = "lockPanel";
            this.lockPanel.Size = new System.Drawing.Size(632, 70);
            this.lockPanel.TabIndex = 2;
            this.lockPanel.Text = "panel2";
            // 
            // writeLockButton
            // 
            this.writeLockButton.Location = new System.Drawing.Point(402, 4);
            this.writeLockButton.Name = "writeLockButton";
            this.writeLockButton.Size = new System.Drawing.Size(230, 23);
            this.writeLockButton.TabIndex = 5;
            this.writeLockButton.Text = "Write lock wanted";
            this.writeLockButton.CheckedChanged += new System.EventHandler(this.lockButton_checkedChanged);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(418, 26);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(194, 44);
            this.label3.TabIndex = 6;
            this.label3.Text = "Allows this experiment to change device settings, and prevents other experiments" +
                " from changing them.";
            // 
            // groupBox2
            // 
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(632, 3);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            // 
            // noDeviceLabel
            // 
            this.noDeviceLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.noDeviceLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.noDeviceLabel.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.noDeviceLabel.Location = new System.Drawing.Point(131, 158);
            this.noDeviceLabel.Name = "noDeviceLabel";
            this.noDeviceLabel.Size = new System.Drawing.Size(306, 20);
            this.noDeviceLabel.TabIndex = 0;
            this.noDeviceLabel.Text = "Cannot find a device of the wanted type!";
            this.noDeviceLabel.Visible = false;
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.devicePanel);
            this.mainPanel.Controls.Add(this.selectorPanel);
            this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainPanel.Location = new System.Drawing.Point(0, 0);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new System.Drawing.Size(632, 390);
            this.mainPanel.TabIndex = 3;
            this.mainPanel.Text = "panel2";
            // 
            // selectorPanel
            // 
            this.selectorPanel.Controls.Add(this.noSelectorLabel);
            this.selectorPanel.Location = new System.Drawing.Point(280, 34);
            this.selectorPanel.Name = "selectorPanel";
            this.selectorPanel.Size = new System.Drawing.Size(346, 276);
            this.selectorPanel.TabIndex = 1;
            this.selectorPanel.TabStop = true;
            this.selectorPanel.Text = "panel1";
            // 
            // noSelectorLabel
            // 
            this.noSelectorLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.noSelectorLabel.Appearance.Options.UseFont = true;
            this.noSelectorLabel.Appearance.Options.UseTextOptions = true;
            this.noSelectorLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.noSelectorLabel.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.noSelectorLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.noSelectorLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            this.noSelectorLabel.Location = new System.Drawing.Point(35, 36);
            this.noSelectorLabel.Name = "noSelectorLabel";
            this.noSelectorLabel.Size = new System.Drawing.Size(268, 70);
            this.noSelectorLabel.TabIndex = 1;
            this.noSelectorLabel.Text = "The selected device is of the correct type, no further selection is necessary.";
            // 
            // DeviceInterfaceSelectorForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(632, 390);
            this.Controls.Add(this.noDeviceLabel);
            this.Controls.Add(this.lockPanel);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.mainPanel);
            this.Name = "DeviceInterfaceSelectorForm";
            this.Text = "DeviceInterfaceSelectorForm";
            this.panel1.ResumeLayout(false);
            this.devicePanel.ResumeLayout(false);
            this.lockPanel.ResumeLayout(false);
            this.mainPanel.ResumeLayout(false);
            this.selectorPanel.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Reports the index of the single selected item, or -1 when none is selected; list
		/// positions match usableSelectorDevices because items are added in that order.
		/// </summary>
		private void deviceList_click(object source, EventArgs e)
		{
			ListView.SelectedListViewItemCollection selected = deviceList.SelectedItems;
			int selectedIndex = -1;
			if (selected.Count == 1)
			{
				selectedIndex = selected[0].Index;
			}

			wizard.deviceSelected(selectedIndex);
		}

		private void lockButton_checkedChanged(object source, EventArgs e)
		{
			// Skipped while the constructor sets the initial button. Otherwise the if/else chain
			// checks the buttons in a fixed order and writes the lock of the first one found
			// checked, so a handler call raised by a button being unchecked still stores the
			// checked button's lock.
			if (!settingLock)
			{
				if (noLockButton.Checked)
				{
					wizard.WantedLock = DeviceInterfaceLockType.NoLock;
				}
				else if (writeLockButton.Checked)
				{
					wizard.WantedLock = DeviceInterfaceLockType.Write;
				}
				else if (readLockButton.Checked)
				{
					wizard.WantedLock = DeviceInterfaceLockType.Read;
				}
			}
		}
	}
}
