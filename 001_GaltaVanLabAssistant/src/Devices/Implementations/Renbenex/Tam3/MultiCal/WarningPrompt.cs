/*
 * Keeps at most one warning window open for each multi-calorimeter device, through a static map.
 * PromptWarning reuses the device's window, or creates and shows a non-modal one, and then reloads
 * it from the warning server. Closing the window removes it from the map, so the next warning
 * opens a fresh one. Failures while prompting are reported as update failures, and failures in
 * Clear as action failures.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// The window that comes up when the multi-calorimeter's warning server reports a warning: the
	/// warnings it holds, newest last. One window a device; a new warning refreshes it. Clear
	/// removes the warnings from the server.
	/// </summary>
	public class WarningPrompt : System.Windows.Forms.Form
	{
		/// <summary>
		/// Keyed by device; an entry lives from the window's creation until its OnClosed runs.
		/// </summary>
		private static readonly Dictionary<MultiCalorimeterDevice, WarningPrompt> s_open =
			new Dictionary<MultiCalorimeterDevice, WarningPrompt>();

		private readonly MultiCalorimeterDevice m_device;
		private System.Windows.Forms.ListView listWarnings;
		private System.Windows.Forms.ColumnHeader columnTime;
		private System.Windows.Forms.ColumnHeader columnLevel;
		private System.Windows.Forms.ColumnHeader columnMessage;
		private System.Windows.Forms.Button buttonClear;
		private System.Windows.Forms.Button buttonClose;

		private WarningPrompt(MultiCalorimeterDevice device)
		{
			m_device = device;
			InitializeComponent();
			Text = device.Name + " - warnings";
		}

		public static void PromptWarning(MultiCalorimeterDevice device)
		{
			try
			{
				WarningPrompt prompt;
				// A disposed window still left in the map is replaced, not reused.
				if (!s_open.TryGetValue(device, out prompt) || prompt.IsDisposed)
				{
					prompt = new WarningPrompt(device);
					s_open[device] = prompt;
					prompt.Show();
				}
				prompt.UpdateList();
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.UpdateFailed(ex);
			}
		}

		private void UpdateList()
		{
			// Rebuilds the whole list from the server each time rather than appending, so warnings
			// removed from the server disappear.
			listWarnings.Items.Clear();
			foreach (WarningEntry entry in m_device.WarningServer.List)
			{
				ListViewItem item = new ListViewItem(entry.Time.ToString());
				item.SubItems.Add(entry.LogLevel.ToString());
				item.SubItems.Add(entry.Message);
				listWarnings.Items.Add(item);
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			// Drops the entry so that the next PromptWarning for this device makes a new window.
			s_open.Remove(m_device);
			base.OnClosed(e);
		}

		private void buttonClear_Click(object sender, EventArgs e)
		{
			try
			{
				// The server is cleared first, and the list is then reloaded from it rather than
				// emptied locally.
				m_device.WarningServer.RemoveAll();
				UpdateList();
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void buttonClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.listWarnings = new System.Windows.Forms.ListView();
			this.columnTime = new System.Windows.Forms.ColumnHeader();
			this.columnLevel = new System.Windows.Forms.ColumnHeader();
			this.columnMessage = new System.Windows.Forms.ColumnHeader();
			this.buttonClear = new System.Windows.Forms.Button();
			this.buttonClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listWarnings
			// 
			this.listWarnings.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
				| System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.listWarnings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnTime, this.columnLevel, this.columnMessage });
			this.listWarnings.FullRowSelect = true;
			this.listWarnings.Location = new System.Drawing.Point(12, 12);
			this.listWarnings.Name = "listWarnings";
			this.listWarnings.Size = new System.Drawing.Size(460, 180);
			this.listWarnings.TabIndex = 0;
			this.listWarnings.View = System.Windows.Forms.View.Details;
			this.columnTime.Text = "Time";
			this.columnTime.Width = 130;
			this.columnLevel.Text = "Level";
			this.columnLevel.Width = 70;
			this.columnMessage.Text = "Message";
			this.columnMessage.Width = 250;
			// 
			// buttonClear
			// 
			this.buttonClear.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonClear.Location = new System.Drawing.Point(316, 200);
			this.buttonClear.Name = "buttonClear";
			this.buttonClear.Size = new System.Drawing.Size(75, 23);
			this.buttonClear.TabIndex = 1;
			this.buttonClear.Text = "Clear";
			this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
			// 
			// buttonClose
			// 
			this.buttonClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonClose.Location = new System.Drawing.Point(397, 200);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(75, 23);
			this.buttonClose.TabIndex = 2;
			this.buttonClose.Text = "Close";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// WarningPrompt
			// 
			this.CancelButton = this.buttonClose;
			this.ClientSize = new System.Drawing.Size(484, 235);
			this.Controls.Add(this.listWarnings);
			this.Controls.Add(this.buttonClear);
			this.Controls.Add(this.buttonClose);
			this.Name = "WarningPrompt";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
