/*
 * A save dialog built on the embedded file dialog that can ask the user before a chosen target
 * that already exists is replaced. ValidateFile first defers to the base check, then, when
 * OverwritePrompt is on, tests for an existing target either on disk or in the results database. A
 * database target is only checked when its guid is empty or matches the current provider's guid.
 * PromptFileOverwrite asks a yes/no question while overwriting is allowed, and otherwise refuses
 * with a message.
 */
using System;
using System.Windows.Forms;
using System.IO;

using GaltaVan.UI;
using GaltaVan.Documents;
using Database = GaltaVan.LabAssistant.ResultsDb;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Dialog for choosing where to save a results file.
	/// </summary>
	public class SaveEmbeddedFileDialog : EmbeddedFileDialog
	{
		#region Member Variables
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Off by default, so ValidateFile accepts any file that passes the base check without
		/// looking for an existing one.
		/// </summary>
		bool overwritePrompt = false;
        /// <summary>
        /// Nothing here sets this to false, so PromptFileOverwrite asks the yes/no question rather
        /// than refusing.
        /// </summary>
        bool allowOverwrite = true;
		#endregion

		#region Constructors

		public SaveEmbeddedFileDialog()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
            this.AllowRecursive = false ;
            this.EnableFilter = false;
		}
		#endregion Constructors

		#region Public Properties

		/// <summary>
		/// Gets or Sets property indicating whether an overwrite confirmation should be shown if the user chooses a document in the saveDialog
		/// </summary>
		public bool OverwritePrompt
		{
			get
			{
				return overwritePrompt;
			}
			set
			{
				overwritePrompt = value;
			}
		}
		#endregion Public Properties

        #region Private Methods

        /// <summary>
		/// Asks the user if the highlighted file is ok to overwrite
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		bool PromptFileOverwrite(string fileName)
		{
            if (allowOverwrite)
            {
                DialogResult result = MessageBox.Show(this, "Do you want to overwrite?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                return result == DialogResult.Yes;
            }
            else
            {
                MessageBox.Show(this, "Cannot overwrite!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
		}
        #endregion

        #region EmbeddedFileDlg Overrides

        /// <summary>
		/// Checks the file parameters to ensure they are valid.
		/// </summary>
		/// <returns></returns>
        protected override bool ValidateFile(AbstractFile file)
		{
            if (base.ValidateFile(file))
			{
				if ( overwritePrompt)
                {
                    DiskFile diskFile = file as DiskFile;
                    if (diskFile != null)
                    {
                        // The short-circuit means the prompt appears only when the disk file
                        // already exists; a missing file is accepted at once.
                        return !System.IO.File.Exists(diskFile.FilePath) || this.PromptFileOverwrite(file.NameWithoutExtension);
                    }
                    else
                    {
                        Database.DbFile dbFile = file as Database.DbFile;
                        if (dbFile != null)
                        {
                            // An empty guid is treated as belonging to the current database; a
                            // file from any other results database skips this block.
                            if (dbFile.ResultsDbGuid == Guid.Empty || Database.ResultsDbProvider.ResultsDbGuid == dbFile.ResultsDbGuid)
                            {
                                Database.IResultsDatabase resultsDb = Database.ResultsDbProvider.ResultsDb;
                                return !resultsDb.Exists(dbFile.Name, dbFile.Project, true) || this.PromptFileOverwrite(dbFile.FullName);
                            }
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
            // Reached when base validation fails, and also when prompting is on but the target is
            // neither kind handled above or belongs to a different results database.
            return false;
		}
        #endregion

        #region Code from Designer

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Relabels the inherited OK button as Save; the Text set here also becomes the caption of
        /// the overwrite message boxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.okButton.Name = "okButton";
            this.okButton.Text = "Save";
            // 
            // SaveEmbeddedFileDialog
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(656, 400);
            this.Name = "SaveEmbeddedFileDialog";
            this.Text = "Save Results File";

        }
        #endregion

    }
}
