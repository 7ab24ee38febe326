/*
 * Shows one editor control at a time in a panel. With a single editor, the list is hidden and that
 * editor fills the panel. With several editors, the list shows each editor's Text, and choosing an
 * entry swaps which editor fills the panel.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.LabAssistant.Util;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.DataSets;


namespace GaltaVan.LabAssistant.UI.DataSets
{
	/// <summary>
	/// Summary description for TableSettingsForm.
	/// </summary>
	public class TableSettingsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox editorsList;
		private System.Windows.Forms.Panel settingsPanel;
		private System.ComponentModel.Container components;

		private Control[] editors;
		public TableSettingsForm(RootedValue rootedValue, Control[] editors)
		{
			InitializeComponent();
			this.editors = editors;
			// The array must hold at least one editor. With an empty array, setting SelectedIndex
			// to 0 throws ArgumentOutOfRangeException.
			if (editors.Length == 1)
			{
				editorsList.Visible = false;
				UIUtil.SetFilledChild(settingsPanel, editors[0]);
			}
			else
			{
				for (int i = 0; i < editors.Length; i++)
				{
					editorsList.Items.Add(editors[i].Text);
				}
				// Setting the index raises SelectedIndexChanged, which places the first editor in
				// the panel.
				editorsList.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.editorsList = new System.Windows.Forms.ListBox();
			this.settingsPanel = new System.Windows.Forms.Panel();
			// 
			// TableSettingsForm
			// 
			this.Text = "TableSettingsForm";
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(562, 322);

			// 
			// editorsList
			// 
			this.editorsList.Dock = System.Windows.Forms.DockStyle.Left;
			this.editorsList.Size = new System.Drawing.Size(121, 316);
			this.editorsList.TabIndex = 0;
			this.editorsList.Text = "listBox1";
			this.editorsList.UseTabStops = true;
			this.editorsList.SelectedIndexChanged += 
				new System.EventHandler(this.editorsList_selectedIndexChanged);

			//
			// settingsPanel
			//
			this.settingsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.settingsPanel.Location = new System.Drawing.Point(121, 0);
			this.settingsPanel.Size = new System.Drawing.Size(441, 322);
			this.settingsPanel.TabIndex = 1;
			this.settingsPanel.Text = "panel1";
			this.Controls.AddRange(new System.Windows.Forms.Control[] 
			{
				this.editorsList,
				this.settingsPanel
			});

		}
		#endregion

		private void editorsList_selectedIndexChanged(object source, EventArgs e)
		{
			int i = editorsList.SelectedIndex;
			// SelectedIndex is -1 when nothing is selected, and the panel is then left as it is.
			// List positions match the editors array because the items were added in array order.
			if (i >= 0)
			{
				UIUtil.SetFilledChild(settingsPanel, editors[i]);
			}

		}
	}
}
