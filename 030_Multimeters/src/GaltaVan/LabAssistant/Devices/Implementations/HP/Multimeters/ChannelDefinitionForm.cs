/*
 * A dialog that shows and edits one multimeter channel: its name, whether it is in the scan, its
 * measurement function, range and resolution, and its Mx + B scaling. The constructor reads the
 * channel's current settings from the device while holding the channel lock. It then fills three
 * dependent drop-downs in order: function, then the ranges for that function, then the resolutions
 * for that function and range. Changing the function or range refills the lists below it. Pressing
 * OK writes every setting back to the device and restarts the scan; nothing else in the form
 * writes to the device.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;

using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
    /// <summary>
    /// Summary description for ChannelDefinitionForm.
    /// </summary>
    public class ChannelDefinitionForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TabPage tabPage4;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.ComboBox functionList;
		private System.Windows.Forms.ComboBox rangeList;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TabControl tabControl2;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.ComboBox resolutionList;
		private System.Windows.Forms.TabPage tabPage5;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.ComboBox chIdList;
		private System.Windows.Forms.Label Ch;
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.TabPage tabPage6;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Panel chPanel;
		private System.Windows.Forms.TextBox nameEdit;
		private System.Windows.Forms.CheckBox includeInScan;
		private System.Windows.Forms.CheckBox scalingEnabled;
		private System.Windows.Forms.GroupBox scalingGroup;
		private System.Windows.Forms.Label label4;
		private GaltaVan.UI.FormattedEdit scaleGain;
		private System.Windows.Forms.Label label5;
		private GaltaVan.UI.FormattedEdit scaleOffset;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox scaleUnit;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;

		/// <summary>
		/// Index of the channel being edited; it is passed to every device call.
		/// </summary>
		private int chIndex;
		private HPMultimeterDevice device;

		/// <summary>
		/// Set while one of the update*List methods is refilling a combo box. Clearing Items and
		/// setting SelectedItem can fire SelectedIndexChanged, whose handlers call the other update
		/// methods; those return at once while this flag is true, so a nested refill is skipped.
		/// </summary>
		private bool updatingLists;

        public ChannelDefinitionForm(HPMultimeterDevice device, int chIndex)
        {
            //
            // Required for Windows Form Designer support
            //
			InitializeComponent();
			this.device = device;
			this.chIndex = chIndex;
			// For a multi-channel device the id combo holds only this channel's id; otherwise the
			// whole channel header panel is hidden.
			if(device.IsMultiChannel)
			{
				String id = device.GetChannelIDString(chIndex);
				chIdList.Items.Add(id);
				chIdList.SelectedIndex = 0;
			}
			else
			{
				chPanel.Visible = false;
			}

			// The reads below run under the channel lock, and the finally block releases it even
			// if a getter throws.
			device.LockChannel(chIndex);
			try
			{
				nameEdit.Text = device.GetChannelName(chIndex);

				includeInScan.Checked = device.GetScanInclude(chIndex);

				ChannelFunction func = device.GetCurrentFunction(chIndex);
				ChannelRange range = device.GetCurrentRange(chIndex);
				ChannelResolution res = device.GetCurrentResolution(chIndex);
				// Order matters: updateRangeList reads the selected function, and
				// updateResolutionList reads both the function and the range. The events fired
				// while a list fills are absorbed by updatingLists, so only these explicit calls
				// select the device's current range and resolution.
				updateFunctionList(func);
				updateRangeList(range);
				updateResolutionList(res);


				if (device.GetScalingEnabled(chIndex))
				{
					scalingEnabled.Checked = true;
				}
				else
				{
					scalingEnabled.Checked = false;
					// Checked starts false, so assigning false raises no CheckedChanged, and the
					// group has to be disabled here directly.
					UIUtil.setEnabledRecursive(scalingGroup, false);
				}
				scaleGain.Value = device.GetScalingGain(chIndex);
				scaleOffset.Value = device.GetScalingOffset(chIndex);
				string unit = device.GetScalingUnit(chIndex);
				// A null or empty stored unit falls back to the current function's own unit; OK
				// maps that default back to an empty string.
				if (unit == null || unit.Length == 0)
				{
						unit = func.getUnit();
				}
				scaleUnit.Text = unit;
			}
			finally
			{
				device.UnlockChannel(chIndex);
			}
		}
				

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Refills the function list from the device. A null func selects the first function, and a
		/// null or empty function array disables the combo and greys it.
		/// </summary>
		private void updateFunctionList(ChannelFunction func)
		{
			if (updatingLists) return;

			updatingLists = true;
			functionList.Items.Clear();
			ChannelFunction[] funcs = device.GetFunctions(chIndex);
			if (funcs != null && funcs.Length > 0)
			{
				functionList.Enabled = true;
				functionList.BackColor = SystemColors.Window;
				if (func == null)
					func = funcs[0];

				for (int i = 0; i < funcs.Length; i++)
				{
					functionList.Items.Add(funcs[i]);
				}
				functionList.SelectedItem = func;
			}
			else
			{
				functionList.Enabled = false;
				functionList.BackColor = SystemColors.Control;
			}
			updatingLists = false;
		}

		/// <summary>
		/// The ranges come from the function now selected in functionList, so that list must be
		/// filled first. A null range picks the first one offered. With no function or no ranges,
		/// the combo is left empty and disabled.
		/// </summary>
		private void updateRangeList(ChannelRange range)
		{
			if (updatingLists) return;

			updatingLists = true;
			rangeList.Items.Clear();
			ChannelFunction func = (ChannelFunction) functionList.SelectedItem;
			ChannelRange[] ranges = null;
			if (func != null)
			{
				ranges = device.GetRanges(chIndex, func);
			}
			if (ranges != null && ranges.Length > 0)
			{
				rangeList.Enabled = true;
				rangeList.BackColor = SystemColors.Window;
				if (range == null)
					range = ranges[0];

				for (int i = 0; i < ranges.Length; i++)
				{
					rangeList.Items.Add(ranges[i]);
				}
				rangeList.SelectedItem = range;
			}
			else
			{
				rangeList.Enabled = false;
				rangeList.BackColor = SystemColors.Control;
			}
			updatingLists = false;
		}

		/// <summary>
		/// Follows the same pattern as updateRangeList, but needs both a selected function and a
		/// selected range before it asks the device.
		/// </summary>
		private void updateResolutionList(ChannelResolution resolution)
		{
			if (updatingLists) return;

			updatingLists = true;
			resolutionList.Items.Clear();
			ChannelFunction func = (ChannelFunction) functionList.SelectedItem;
			ChannelRange range = (ChannelRange) rangeList.SelectedItem;
			ChannelResolution[] res = null;
			if (func != null && range != null)
			{
				res = device.GetResolutions(chIndex,func,range);
			}
			if (res != null && res.Length > 0)
			{
				resolutionList.Enabled = true;
				resolutionList.BackColor = SystemColors.Window;
				if (resolution == null)
					resolution = res[0];

				for (int i = 0; i < res.Length; i++)
				{
					resolutionList.Items.Add(res[i]);
				}
				resolutionList.SelectedItem = resolution;
			}
			else
			{
				resolutionList.Enabled = false;
				resolutionList.BackColor = SystemColors.Control;
			}
			updatingLists = false;
		}
		
		/// <summary>
		/// A new function makes both range and resolution stale, so both are refilled with their
		/// first entry. Range goes first because resolutions are looked up from the selected range.
		/// </summary>
		private void functionList_selectedIndexChanged(object source, EventArgs e)
		{
			updateRangeList(null);
			updateResolutionList(null);
		}

		private void rangeList_selectedIndexChanged(object source, EventArgs e)
		{
			updateResolutionList(null);
		}
		private void okButton_click(object source, EventArgs e)
		{
			device.SetChannelName(chIndex,nameEdit.Text);
			ChannelFunction func= (ChannelFunction) functionList.SelectedItem;

			// Function, range and resolution are sent only when all three are selected; if any
			// list is empty, the device's setting stays as it was.
			if (func != null && rangeList.SelectedItem != null && resolutionList.SelectedItem != null)
			{
				device.SetChannelFunction(chIndex,
									((ChannelFunction)functionList.SelectedItem).getIDStr(),
									((ChannelRange)rangeList.SelectedItem).getRange(),
									((ChannelResolution)resolutionList.SelectedItem).getResolution());
			}
			string unit = scaleUnit.Text;
			// A unit equal to the function's default is stored as an empty string, matching the
			// constructor's fallback. For example, if getUnit() returns "V" and the box holds "V",
			// "" is saved.
			if(unit.Equals(func.getUnit()))
			{
			    unit = "";
			}

			device.SetChannelScaling(chIndex,scaleGain.Value,scaleOffset.Value,unit);
			device.SetChannelScalingEnabled(chIndex, scalingEnabled.Checked);

			device.SetScanInclude(chIndex, includeInScan.Checked);
			// Runs only after every setter above, so the restart sees the full new configuration.
			device.RestartScan();
		}

		private void scalingEnabled_checkedChanged(object source, EventArgs e)
		{
			UIUtil.setEnabledRecursive(scalingGroup, scalingEnabled.Checked);
		}

		#region Code generated by Windows Forms Designer
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		    this.label1 = new System.Windows.Forms.Label();
		    this.tabPage4 = new System.Windows.Forms.TabPage();
		    this.groupBox2 = new System.Windows.Forms.GroupBox();
		    this.resolutionList = new System.Windows.Forms.ComboBox();
		    this.rangeList = new System.Windows.Forms.ComboBox();
		    this.label3 = new System.Windows.Forms.Label();
		    this.functionList = new System.Windows.Forms.ComboBox();
		    this.label2 = new System.Windows.Forms.Label();
		    this.button2 = new System.Windows.Forms.Button();
		    this.tabControl2 = new System.Windows.Forms.TabControl();
		    this.tabPage5 = new System.Windows.Forms.TabPage();
		    this.scalingEnabled = new System.Windows.Forms.CheckBox();
		    this.scalingGroup = new System.Windows.Forms.GroupBox();
		    this.scaleUnit = new System.Windows.Forms.TextBox();
		    this.label6 = new System.Windows.Forms.Label();
		    this.label5 = new System.Windows.Forms.Label();
		    this.scaleOffset = new GaltaVan.UI.FormattedEdit();
		    this.label4 = new System.Windows.Forms.Label();
		    this.scaleGain = new GaltaVan.UI.FormattedEdit();
		    this.tabPage6 = new System.Windows.Forms.TabPage();
		    this.panel2 = new System.Windows.Forms.Panel();
		    this.includeInScan = new System.Windows.Forms.CheckBox();
		    this.cancelButton = new System.Windows.Forms.Button();
		    this.okButton = new System.Windows.Forms.Button();
		    this.nameEdit = new System.Windows.Forms.TextBox();
		    this.nameLabel = new System.Windows.Forms.Label();
		    this.button1 = new System.Windows.Forms.Button();
		    this.chIdList = new System.Windows.Forms.ComboBox();
		    this.Ch = new System.Windows.Forms.Label();
		    this.chPanel = new System.Windows.Forms.Panel();
		    this.tabPage4.SuspendLayout();
		    this.tabControl2.SuspendLayout();
		    this.tabPage5.SuspendLayout();
		    this.scalingGroup.SuspendLayout();
		    this.panel2.SuspendLayout();
		    this.chPanel.SuspendLayout();
		    this.SuspendLayout();
		    this.label1.Location = new System.Drawing.Point(16, 74);
		    this.label1.Name = "label1";
		    this.label1.Size = new System.Drawing.Size(64, 18);
		    this.label1.TabIndex = 2;
		    this.label1.Text = "Resolution:";
		    this.tabPage4.Controls.Add(this.groupBox2);
		    this.tabPage4.Controls.Add(this.resolutionList);
		    this.tabPage4.Controls.Add(this.rangeList);
		    this.tabPage4.Controls.Add(this.label3);
		    this.tabPage4.Controls.Add(this.label1);
		    this.tabPage4.Controls.Add(this.functionList);
		    this.tabPage4.Controls.Add(this.label2);
		    this.tabPage4.Location = new System.Drawing.Point(4, 22);
		    this.tabPage4.Name = "tabPage4";
		    this.tabPage4.Size = new System.Drawing.Size(318, 284);
		    this.tabPage4.TabIndex = 0;
		    this.tabPage4.Text = "Measurement";
		    this.groupBox2.Location = new System.Drawing.Point(12, 102);
		    this.groupBox2.Name = "groupBox2";
		    this.groupBox2.Size = new System.Drawing.Size(298, 150);
		    this.groupBox2.TabIndex = 6;
		    this.groupBox2.TabStop = false;
		    this.groupBox2.Text = "Advanced settings";
		    this.resolutionList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.resolutionList.Location = new System.Drawing.Point(106, 70);
		    this.resolutionList.Name = "resolutionList";
		    this.resolutionList.Size = new System.Drawing.Size(202, 21);
		    this.resolutionList.TabIndex = 5;
		    this.rangeList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.rangeList.Location = new System.Drawing.Point(106, 40);
		    this.rangeList.Name = "rangeList";
		    this.rangeList.Size = new System.Drawing.Size(202, 21);
		    this.rangeList.TabIndex = 4;
		    this.rangeList.SelectedIndexChanged += new System.EventHandler(this.rangeList_selectedIndexChanged);
		    this.label3.Location = new System.Drawing.Point(16, 42);
		    this.label3.Name = "label3";
		    this.label3.Size = new System.Drawing.Size(56, 18);
		    this.label3.TabIndex = 3;
		    this.label3.Text = "Range:";
		    this.functionList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.functionList.Location = new System.Drawing.Point(106, 10);
		    this.functionList.Name = "functionList";
		    this.functionList.Size = new System.Drawing.Size(202, 21);
		    this.functionList.TabIndex = 1;
		    this.functionList.SelectedIndexChanged += new System.EventHandler(this.functionList_selectedIndexChanged);
		    this.label2.Location = new System.Drawing.Point(16, 14);
		    this.label2.Name = "label2";
		    this.label2.Size = new System.Drawing.Size(64, 18);
		    this.label2.TabIndex = 0;
		    this.label2.Text = "Function:";
		    this.button2.Enabled = false;
		    this.button2.Location = new System.Drawing.Point(204, 6);
		    this.button2.Name = "button2";
		    this.button2.Size = new System.Drawing.Size(26, 21);
		    this.button2.TabIndex = 3;
		    this.button2.Text = ">";
		    this.button2.Visible = false;
		    this.tabControl2.Anchor = ((System.Windows.Forms.AnchorStyles)(((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
		                    | System.Windows.Forms.AnchorStyles.Left)
		                    | System.Windows.Forms.AnchorStyles.Right))));
		    this.tabControl2.Controls.Add(this.tabPage4);
		    this.tabControl2.Controls.Add(this.tabPage5);
		    this.tabControl2.Controls.Add(this.tabPage6);
		    this.tabControl2.Location = new System.Drawing.Point(6, 56);
		    this.tabControl2.Name = "tabControl2";
		    this.tabControl2.SelectedIndex = 0;
		    this.tabControl2.Size = new System.Drawing.Size(326, 310);
		    this.tabControl2.TabIndex = 4;
		    this.tabControl2.Text = "tabControl2";
		    this.tabPage5.Controls.Add(this.scalingEnabled);
		    this.tabPage5.Controls.Add(this.scalingGroup);
		    this.tabPage5.Location = new System.Drawing.Point(4, 22);
		    this.tabPage5.Name = "tabPage5";
		    this.tabPage5.Size = new System.Drawing.Size(318, 284);
		    this.tabPage5.TabIndex = 1;
		    this.tabPage5.Text = "Scaling (Mx + B)";
		    this.scalingEnabled.Location = new System.Drawing.Point(20, 12);
		    this.scalingEnabled.Name = "scalingEnabled";
		    this.scalingEnabled.Size = new System.Drawing.Size(98, 23);
		    this.scalingEnabled.TabIndex = 0;
		    this.scalingEnabled.Text = "Enable scaling";
		    this.scalingEnabled.CheckedChanged += new System.EventHandler(this.scalingEnabled_checkedChanged);
		    this.scalingGroup.Controls.Add(this.scaleUnit);
		    this.scalingGroup.Controls.Add(this.label6);
		    this.scalingGroup.Controls.Add(this.label5);
		    this.scalingGroup.Controls.Add(this.scaleOffset);
		    this.scalingGroup.Controls.Add(this.label4);
		    this.scalingGroup.Controls.Add(this.scaleGain);
		    this.scalingGroup.Location = new System.Drawing.Point(10, 16);
		    this.scalingGroup.Name = "scalingGroup";
		    this.scalingGroup.Size = new System.Drawing.Size(184, 126);
		    this.scalingGroup.TabIndex = 1;
		    this.scalingGroup.TabStop = false;
		    this.scaleUnit.Location = new System.Drawing.Point(70, 82);
		    this.scaleUnit.Name = "scaleUnit";
		    this.scaleUnit.TabIndex = 5;
		    this.scaleUnit.Text = "";
		    this.label6.Location = new System.Drawing.Point(12, 84);
		    this.label6.Name = "label6";
		    this.label6.Size = new System.Drawing.Size(28, 14);
		    this.label6.TabIndex = 4;
		    this.label6.Text = "Unit:";
		    this.label5.Location = new System.Drawing.Point(10, 56);
		    this.label5.Name = "label5";
		    this.label5.Size = new System.Drawing.Size(52, 16);
		    this.label5.TabIndex = 0;
		    this.label5.Text = "Offset (B):";
		    this.scaleOffset.Format = "0000####e";
		    this.scaleOffset.Location = new System.Drawing.Point(70, 54);
		    this.scaleOffset.Name = "scaleOffset";
		    this.scaleOffset.ParsePrefix = false;
		    this.scaleOffset.Size = new System.Drawing.Size(100, 20);
		    this.scaleOffset.TabIndex = 2;
		    this.scaleOffset.Undefined = false;
		    this.label4.Location = new System.Drawing.Point(10, 28);
		    this.label4.Name = "label4";
		    this.label4.Size = new System.Drawing.Size(52, 16);
		    this.label4.TabIndex = 1;
		    this.label4.Text = "Gain (M):";
		    this.scaleGain.Format = "0000####e";
		    this.scaleGain.Location = new System.Drawing.Point(70, 26);
		    this.scaleGain.Name = "scaleGain";
		    this.scaleGain.ParsePrefix = false;
		    this.scaleGain.Size = new System.Drawing.Size(100, 20);
		    this.scaleGain.TabIndex = 3;
		    this.scaleGain.Undefined = false;
		    this.scaleGain.Value = 1;
		    this.tabPage6.Location = new System.Drawing.Point(4, 22);
		    this.tabPage6.Name = "tabPage6";
		    this.tabPage6.Size = new System.Drawing.Size(318, 284);
		    this.tabPage6.TabIndex = 2;
		    this.tabPage6.Text = "Alarm";
		    this.panel2.Controls.Add(this.includeInScan);
		    this.panel2.Controls.Add(this.cancelButton);
		    this.panel2.Controls.Add(this.okButton);
		    this.panel2.Controls.Add(this.nameEdit);
		    this.panel2.Controls.Add(this.nameLabel);
		    this.panel2.Controls.Add(this.tabControl2);
		    this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.panel2.Location = new System.Drawing.Point(0, 34);
		    this.panel2.Name = "panel2";
		    this.panel2.Size = new System.Drawing.Size(342, 413);
		    this.panel2.TabIndex = 1;
		    this.panel2.Text = "panel2";
		    this.includeInScan.Location = new System.Drawing.Point(104, 28);
		    this.includeInScan.Name = "includeInScan";
		    this.includeInScan.Size = new System.Drawing.Size(128, 23);
		    this.includeInScan.TabIndex = 5;
		    this.includeInScan.Text = "Include in scan";
		    this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		    this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		    this.cancelButton.Location = new System.Drawing.Point(256, 380);
		    this.cancelButton.Name = "cancelButton";
		    this.cancelButton.TabIndex = 1;
		    this.cancelButton.Text = "Cancel";
		    this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		    this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
		    this.okButton.Location = new System.Drawing.Point(176, 380);
		    this.okButton.Name = "okButton";
		    this.okButton.TabIndex = 0;
		    this.okButton.Text = "OK";
		    this.okButton.Click += new System.EventHandler(this.okButton_click);
		    this.nameEdit.Location = new System.Drawing.Point(104, 4);
		    this.nameEdit.Name = "nameEdit";
		    this.nameEdit.Size = new System.Drawing.Size(128, 20);
		    this.nameEdit.TabIndex = 3;
		    this.nameEdit.Text = "";
		    this.nameLabel.Location = new System.Drawing.Point(14, 10);
		    this.nameLabel.Name = "nameLabel";
		    this.nameLabel.Size = new System.Drawing.Size(36, 14);
		    this.nameLabel.TabIndex = 2;
		    this.nameLabel.Text = "Name";
		    this.button1.Enabled = false;
		    this.button1.Location = new System.Drawing.Point(174, 6);
		    this.button1.Name = "button1";
		    this.button1.Size = new System.Drawing.Size(26, 21);
		    this.button1.TabIndex = 2;
		    this.button1.Text = "<";
		    this.button1.Visible = false;
		    this.chIdList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.chIdList.Location = new System.Drawing.Point(102, 6);
		    this.chIdList.Name = "chIdList";
		    this.chIdList.Size = new System.Drawing.Size(68, 21);
		    this.chIdList.TabIndex = 1;
		    this.Ch.Location = new System.Drawing.Point(10, 10);
		    this.Ch.Name = "Ch";
		    this.Ch.Size = new System.Drawing.Size(66, 16);
		    this.Ch.TabIndex = 0;
		    this.Ch.Text = "Channel id:";
		    this.chPanel.Controls.Add(this.button2);
		    this.chPanel.Controls.Add(this.button1);
		    this.chPanel.Controls.Add(this.chIdList);
		    this.chPanel.Controls.Add(this.Ch);
		    this.chPanel.Dock = System.Windows.Forms.DockStyle.Top;
		    this.chPanel.Location = new System.Drawing.Point(0, 0);
		    this.chPanel.Name = "chPanel";
		    this.chPanel.Size = new System.Drawing.Size(342, 34);
		    this.chPanel.TabIndex = 0;
		    this.chPanel.Text = "panel1";
		    this.AcceptButton = this.okButton;
		    this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		    this.CancelButton = this.cancelButton;
		    this.ClientSize = new System.Drawing.Size(342, 447);
		    this.Controls.Add(this.panel2);
		    this.Controls.Add(this.chPanel);
		    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		    this.MaximizeBox = false;
		    this.MinimizeBox = false;
		    this.Name = "ChannelDefinitionForm";
		    this.ShowInTaskbar = false;
		    this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		    this.Text = "Channel Details";
		    this.tabPage4.ResumeLayout(false);
		    this.tabControl2.ResumeLayout(false);
		    this.tabPage5.ResumeLayout(false);
		    this.scalingGroup.ResumeLayout(false);
		    this.panel2.ResumeLayout(false);
		    this.chPanel.ResumeLayout(false);
		    this.ResumeLayout(false);
		    
		}
		#endregion
	}
}
