/*
 * Dialog for naming an application data file and choosing where it is saved: locally, in the
 * shared folder, or internally with a file name and language. The constructor hides or disables
 * location choices according to the user level and whether the shared folder validates, and it
 * records what is allowed in allowShared and allowInternal. The SelectedFile setter uses those
 * flags to fall back to Local. The dialog cannot close with OK while the title is empty.
 */
namespace GaltaVan.LabAssistant.UI {
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Globalization;
	using GaltaVan.Util;
	using GaltaVan.LabAssistant.Core;
 
	public class SaveAppDataForm : System.Windows.Forms.Form {
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox tbTitle;
		private System.Windows.Forms.ErrorProvider errorProvider;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.GroupBox groupLocation;
		private System.Windows.Forms.Label lblLanguage;
		private System.Windows.Forms.TextBox tbLanguage;
		private System.Windows.Forms.Label lblFileName;
		private System.Windows.Forms.RadioButton rbInternal;
		private System.Windows.Forms.RadioButton rbShared;
		private RadioButton rbLocal;
		private TextBox tbFileName;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components=null;

		bool allowShared, allowInternal;

		#region Constructor & properties
		public SaveAppDataForm(AppDataFile appDataFile) {
			//
			// Required for Win Form Designer support
			//
			InitializeComponent();
			
			// Below Trained, an invalid shared folder hides the location group and cuts the client
			// area at the group's left edge; otherwise only the Local and Shared buttons stay and
			// the group is narrowed to fit them.
			if (LabAssistantSettings.UserLevel<UserLevel.Trained) {
				Size newSize = this.ClientSize;

				if (FileUtilities.ValidateFolderPath(LabAssistantSettings.SharedApplicationDataFolder, true)==null) {
					newSize.Width = this.groupLocation.Left;

					// Keeps the bottom margin under the buttons: at designer sizes the cancel
					// button ends at 69 and the group at 134 in a client area 142 high, so the
					// height becomes 69 + 8 = 77.
					newSize.Height = cancelButton.Bottom + 
									(newSize.Height - groupLocation.Bottom);
					groupLocation.Visible = false;
				} else {
					allowShared = true;

					int groupRightMargin =  Math.Max(this.rbShared.Right, rbLocal.Right) + 
												2*SystemInformation.Border3DSize.Width;

					int increase = groupRightMargin - groupLocation.ClientSize.Width;

					// The group is anchored on all sides, so changing the client size resizes it
					// by the same amount.
					newSize.Width += increase;

					newSize.Height = cancelButton.Bottom + 
						(newSize.Height - groupLocation.Bottom);

					this.rbInternal.Visible = false;
					this.lblFileName.Visible = false;
					this.tbFileName.Visible = false;
					this.lblLanguage.Visible = false;
					this.tbLanguage.Visible = false;

				}

				ClientSize = newSize;
			}
			else {
				if (FileUtilities.ValidateFolderPath(LabAssistantSettings.SharedApplicationDataFolder, true)==null) {
					rbShared.Enabled = false;
				} else {
					allowShared = true;
				}

				allowInternal = true;
			}

		}

		/// <summary>
		/// Local and Shared use the title as both title and file name; Internal turns the language
		/// text into a specific culture, which throws for a name it does not recognise.
		/// </summary>
		public AppDataFile SelectedFile {
			get {
				if (rbLocal.Checked) {
					return new AppDataFile(tbTitle.Text, tbTitle.Text, 
											AppDataLocation.Local, null);
				} else if (rbShared.Checked) {
					return new AppDataFile(tbTitle.Text, tbTitle.Text, 
											AppDataLocation.Shared, null);
				} else if (rbInternal.Checked) {
					return new AppDataFile(tbTitle.Text, tbFileName.Text, AppDataLocation.Internal, 
									CultureInfo.CreateSpecificCulture(tbLanguage.Text));
				}
				// not reached
				throw new InvalidOperationException();
			}
			set {
				if (value!=null) {
					tbTitle.Text = value.Title;
					// Local is checked first as the fallback, so a Shared or Internal file is
					// shown as Local when that location is not allowed on this form.
					this.rbLocal.Checked = true;
					switch (value.Location) {
						case AppDataLocation.Local:
							break;
						case AppDataLocation.Shared:
							if (allowShared) {
								rbShared.Checked = true;
							}
							break;
						case AppDataLocation.Internal:
							if (allowInternal) {
								rbInternal.Checked = true;
								tbFileName.Text = value.FileName;
								tbLanguage.Text = (value.Language!=null)?value.Language.Name:"";
							}
							break;
						default:
							break;
					}
				} else {
					tbTitle.Text = "";
					this.tbLanguage.Text = "";
					this.tbFileName.Text = "";
					this.rbLocal.Checked = true;
				}
			}
		}
		#endregion

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.label1 = new System.Windows.Forms.Label();
			this.tbTitle = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.errorProvider = new System.Windows.Forms.ErrorProvider();
			this.groupLocation = new System.Windows.Forms.GroupBox();
			this.lblLanguage = new System.Windows.Forms.Label();
			this.tbLanguage = new System.Windows.Forms.TextBox();
			this.lblFileName = new System.Windows.Forms.Label();
			this.rbInternal = new System.Windows.Forms.RadioButton();
			this.rbShared = new System.Windows.Forms.RadioButton();
			this.rbLocal = new System.Windows.Forms.RadioButton();
			this.tbFileName = new System.Windows.Forms.TextBox();
			this.groupLocation.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(78, 18);
			this.label1.TabIndex = 0;
			this.label1.Text = "Filter name:";
			// 
			// tbTitle
			// 
			this.tbTitle.Location = new System.Drawing.Point(84, 8);
			this.tbTitle.Name = "tbTitle";
			this.tbTitle.Size = new System.Drawing.Size(240, 20);
			this.tbTitle.TabIndex = 1;
			this.tbTitle.Text = "";
			this.tbTitle.Validating += new CancelEventHandler(tbTitle_Validating);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.okButton.Location = new System.Drawing.Point(170, 46);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(250, 46);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new EventHandler(cancelButton_Click);
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// groupLocation
			// 
			this.groupLocation.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupLocation.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.lblLanguage,
																						this.tbLanguage,
																						this.lblFileName,
																						this.rbInternal,
																						this.rbShared,
																						this.rbLocal,
																						this.tbFileName});
			this.groupLocation.Location = new System.Drawing.Point(338, 2);
			this.groupLocation.Name = "groupLocation";
			this.groupLocation.Size = new System.Drawing.Size(212, 132);
			this.groupLocation.TabIndex = 6;
			this.groupLocation.TabStop = false;
			this.groupLocation.Text = "Location";
			// 
			// lblLanguage
			// 
			this.lblLanguage.Location = new System.Drawing.Point(26, 104);
			this.lblLanguage.Name = "lblLanguage";
			this.lblLanguage.Size = new System.Drawing.Size(58, 14);
			this.lblLanguage.TabIndex = 11;
			this.lblLanguage.Text = "Language:";
			// 
			// tbLanguage
			// 
			this.tbLanguage.Location = new System.Drawing.Point(84, 100);
			this.tbLanguage.Name = "tbLanguage";
			this.tbLanguage.Size = new System.Drawing.Size(46, 20);
			this.tbLanguage.TabIndex = 10;
			this.tbLanguage.Text = "";
			// 
			// lblFileName
			// 
			this.lblFileName.Location = new System.Drawing.Point(26, 80);
			this.lblFileName.Name = "lblFileName";
			this.lblFileName.Size = new System.Drawing.Size(58, 14);
			this.lblFileName.TabIndex = 9;
			this.lblFileName.Text = "Filename:";
			// 
			// rbInternal
			// 
			this.rbInternal.Location = new System.Drawing.Point(10, 60);
			this.rbInternal.Name = "rbInternal";
			this.rbInternal.Size = new System.Drawing.Size(60, 16);
			this.rbInternal.TabIndex = 8;
			this.rbInternal.Text = "Internal";
			// 
			// rbShared
			// 
			this.rbShared.Location = new System.Drawing.Point(10, 40);
			this.rbShared.Name = "rbShared";
			this.rbShared.Size = new System.Drawing.Size(60, 16);
			this.rbShared.TabIndex = 7;
			this.rbShared.Text = "Shared";
			// 
			// rbLocal
			// 
			this.rbLocal.Checked = true;
			this.rbLocal.Location = new System.Drawing.Point(10, 20);
			this.rbLocal.Name = "rbLocal";
			this.rbLocal.Size = new System.Drawing.Size(56, 16);
			this.rbLocal.TabIndex = 6;
			this.rbLocal.TabStop = true;
			this.rbLocal.Text = "Local";
			// 
			// tbFileName
			// 
			this.tbFileName.Location = new System.Drawing.Point(84, 76);
			this.tbFileName.Name = "tbFileName";
			this.tbFileName.Size = new System.Drawing.Size(118, 20);
			this.tbFileName.TabIndex = 7;
			this.tbFileName.Text = "";
			// 
			// SaveAppDataForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(558, 142);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.groupLocation,
																		  this.cancelButton,
																		  this.okButton,
																		  this.tbTitle,
																		  this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "SaveAppDataForm";
			this.ShowInTaskbar = false;
			this.Text = "Save Filter";
			this.groupLocation.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		protected override void OnClosing(CancelEventArgs e) {
			if (this.DialogResult!=DialogResult.OK ) {
				// let things close normally;
			} else {
				// Cancel and other results close normally; OK with an empty title is refused here,
				// because tbTitle_Validating only marks the field and never cancels.
				if (this.tbTitle.Text.Length==0) {
				 e.Cancel = true;
				}
			}
		}

		private void tbTitle_Validating(object sender, CancelEventArgs e) {
			if (this.tbTitle.Text.Length==0) {
				this.errorProvider.SetError(tbTitle, "A valid filter name must be entered.");
			} else {
				this.errorProvider.SetError(tbTitle, null);
			}
		}

		private void cancelButton_Click(object sender, EventArgs e) {
		
		}


	}
}
