using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Results;
using GaltaVan.Results.Db;
using GaltaVan.Results.Db.Results;
using GaltaVan.Data;


namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	public class OpenDbFileDialog : DbFileDialog
	{
		private GaltaVan.UI.AdvancedOpenFileDialog baseDialog;
		
		private System.ComponentModel.Container components = null;

		public OpenDbFileDialog(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			if (container != null)
			{
				container.Add(this);
			}


			///
			/// Required method for Designer support - do not modify
			/// the contents of this method with the code editor.
			///
			InitializeComponent();
		}


		public OpenDbFileDialog() : this( null )
		{ }

		/// <summary>
		/// The name is checked against the database files when that view is active, otherwise
		/// against the files found on disk.
		/// </summary>
		protected override string CheckFileName(string fileName, bool addExtension)
		{
			string[] availableFiles;
			if (IsDbFilesActive)
			{
				DbFile[] files = AvailableDbFiles;

				availableFiles = new string[files.Length];
				for (int i = 0; i < availableFiles.Length; i++)
					availableFiles[i] = files[i].Name;
			}
			else
				availableFiles = AvailableDiskFiles;

			return CheckOpenName(fileName, availableFiles);
		}

		public bool Multiselect
		{
			get
			{
				// Multiselect is held by the base dialog, so reading it before CreateBaseDialog
				// has run has no dialog to read from.
				return this.baseDialog.Multiselect;
			}
			set
			{
				this.baseDialog.Multiselect = value;
			}
		}

		internal override GaltaVan.UI.AdvancedFileDialog CreateBaseDialog()
		{
			this.baseDialog = new GaltaVan.UI.AdvancedOpenFileDialog();

			return this.baseDialog;
		}

		internal override void InitTemplateForm(DbFileTemplateForm form)
		{
			// The search control's Multiselect is copied only when a results database exists; the
			// base dialog's value is read at this point.
			base.InitTemplateForm (form);

			if( ResultsDbProvider.HasResultsDb)
				form.searchControl.Multiselect = this.baseDialog.Multiselect;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
