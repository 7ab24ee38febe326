#region Using directives

using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;


using GaltaVan.Util;
using GaltaVan.Core;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;

#endregion

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// Dialog for saving a file either to disk or to the results database.
	/// </summary>
	public class SaveDbFileDialog: DbFileDialog
	{
        /// <summary>
        /// Same object as the base class's dialog, kept with its save-specific type to reach the
        /// overwrite options.
        /// </summary>
        private AdvancedSaveFileDialog baseDialog;
        private System.ComponentModel.Container components = null;

        #region Internal properties/methods

        /// <summary>
        /// Create a base dialog object for further template stuff.
        /// </summary>
        /// <returns>An AdvancedFileDialog used for browsing db and disk files.</returns>
        internal override AdvancedFileDialog CreateBaseDialog()
        {
            baseDialog = new AdvancedSaveFileDialog();

            return baseDialog;
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of SaveDbFileDialog.
        /// </summary>
        /// <param name="container">The container component for this instance</param>
        public SaveDbFileDialog(IContainer container)
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
            if(container != null)
                container.Add(this);

            InitializeComponent();

            // The base constructor has already run, so these defaults replace the base class's
            // true values.
            AllowRecursive = false;
            EnableFilter = false;
        }

        /// <summary>
        /// Initializes a new instance of SaveDbFileDialog.
        /// </summary>
        public SaveDbFileDialog()
            : this(null)
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets a value indicating whether to display a warning if the user specifies the name of a file that already exists.
        /// </summary>
        /// <value><c>true</c> if overwrite prompt should be displayed; otherwise, <c>false</c>.</value>
        [DefaultValueAttribute(true)]
        [CategoryAttribute("Behaviour")]
        public bool OverwritePrompt
        {
            get { return baseDialog.OverwritePrompt;  }
            set { baseDialog.OverwritePrompt = value; }
        }
        /// <summary>
        /// Indicates if the user has allowed to overwrite an existing file.
        /// </summary>
        [CategoryAttribute("Behaviour")]
        [DefaultValue(true)]
        public bool AllowOverwrite
        {
            get { return baseDialog.AllowOverwrite; }
            set { baseDialog.AllowOverwrite = value; }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Checks if a specified file should have an extension added, and then it adds it.
        /// </summary>
        /// <param name="fileName">The file name to check.</param>
        /// <param name="addExtension">If true, the extension are added to the file name.</param>
        /// <returns>The resulting file name with or without extensions added.</returns>
        protected override string CheckFileName(string fileName, bool addExtension)
        {
            // addExtension is ignored: with hidden extensions the name is returned unchanged
            // unless it already ends in a wanted extension.
            return CheckSaveName(fileName, HiddenExtension, false, WantedExtensions);
		}

        private bool PromptFileOverwrite(DbFile file)
        {
            if (AllowOverwrite)
                return ShowMessage("Do you want to overwrite?", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation) == DialogResult.Yes;
            ShowMessage("Cannot overwrite!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }

        /// <summary>
        /// Validates a db file.
        /// </summary>
        /// <param name="file">The db file to validate.</param>
        /// <returns>True if file is OK.</returns>
        protected override bool ValidateDbFile(DbFile file)
        {
            if (base.ValidateDbFile(file))
            {
                // Only existing db files (non-empty FileId) ask for overwrite. Declining, or
                // AllowOverwrite being false, cancels the whole OK.
                if (OverwritePrompt && file.FileId != Guid.Empty && !PromptFileOverwrite(file))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Internal methods

        internal override void InitTemplateForm(DbFileTemplateForm form)
        {
            base.InitTemplateForm(form);

            if (ResultsDbProvider.HasResultsDb)
            {
                // Set on the control directly, because ShowDialog then copies this dialog's
                // EnableFilter, which the constructor already set false.
                form.searchControl.EnableFilter = false;
                form.searchControl.AllowGrouping = false;
            }
        }

        #endregion

        #region Dispose and designer stuff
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

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
        #endregion

    }
}
