using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// The part that the results database file dialogs add to the file dialog: a page for files
	/// on disk (the dialog's own folder and file list) and a page that searches the results
	/// database, with the file name below them.
	/// </summary>
	internal class DbFileTemplateForm : Form
	{
		internal TabControl tabControl;
		internal TabPage diskFilesPage;
		internal TabPage dbFilesPage;
		internal SearchControl searchControl;
		internal ComboBoxEdit cbFileName;
		private Label fileNameLabel;

		public DbFileTemplateForm()
		{
			InitializeComponent();
			// As the embedded file dialog does: the database page searches the results database,
			// and without one it is removed, so that only files on disk are offered.
			if (ResultsDbProvider.HasResultsDb)
				searchControl.Initialize();
			else
				tabControl.TabPages.Remove(dbFilesPage);
		}

		public bool IsDbFilesActive
		{
			get { return tabControl.SelectedTab == dbFilesPage; }
		}

		public bool IsDiskFilesActive
		{
			get { return tabControl.SelectedTab == diskFilesPage; }
		}

		private void InitializeComponent()
		{
			this.tabControl = new TabControl();
			this.diskFilesPage = new TabPage();
			this.dbFilesPage = new TabPage();
			this.searchControl = new SearchControl();
			this.cbFileName = new ComboBoxEdit();
			this.fileNameLabel = new Label();
			this.tabControl.SuspendLayout();
			this.dbFilesPage.SuspendLayout();
			this.SuspendLayout();
			//
			// tabControl
			//
			this.tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.tabControl.Controls.Add(this.diskFilesPage);
			this.tabControl.Controls.Add(this.dbFilesPage);
			this.tabControl.Location = new Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.Size = new Size(560, 300);
			this.tabControl.TabIndex = 0;
			//
			// diskFilesPage
			//
			this.diskFilesPage.Name = "diskFilesPage";
			// The file dialog puts its folder bar and file list here.
			this.diskFilesPage.Controls.Add(new Panel { Name = GaltaVan.UI.AdvancedFileDialog.StandardControlsName, Dock = DockStyle.Fill });
			this.diskFilesPage.Text = "Files on disk";
			//
			// dbFilesPage
			//
			this.dbFilesPage.Controls.Add(this.searchControl);
			this.dbFilesPage.Name = "dbFilesPage";
			this.dbFilesPage.Text = "Results database";
			//
			// searchControl
			//
			this.searchControl.Dock = DockStyle.Fill;
			this.searchControl.Name = "searchControl";
			//
			// fileNameLabel
			//
			this.fileNameLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.fileNameLabel.AutoSize = true;
			this.fileNameLabel.Location = new Point(4, 310);
			this.fileNameLabel.Name = "fileNameLabel";
			this.fileNameLabel.Text = "File name:";
			//
			// cbFileName
			//
			this.cbFileName.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.cbFileName.Location = new Point(90, 306);
			this.cbFileName.Name = "cbFileName";
			this.cbFileName.Size = new Size(466, 20);
			this.cbFileName.TabIndex = 1;
			//
			// DbFileTemplateForm
			//
			this.ClientSize = new Size(560, 332);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.fileNameLabel);
			this.Controls.Add(this.cbFileName);
			this.FormBorderStyle = FormBorderStyle.None;
			this.Name = "DbFileTemplateForm";
			this.ShowInTaskbar = false;
			this.dbFilesPage.ResumeLayout(false);
			this.tabControl.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
