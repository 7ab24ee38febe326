/*
 * Dialog that lets the user choose how a signal is normalized: by total sample mass, by a
 * component's mass or volume, or by a specified value and unit. The form owns the controls, and a
 * NormalizeEditor drives them over a NormalizeData built from the data set it is given.
 * Display-state callbacks start and stop that editor as the form is shown and hidden.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule {
	/// <summary>
	/// Dialog for editing normalized signal settings.
	/// </summary>
	public class NormalizedSettingsForm : Form, IDisplayStateListener {
		#region Private Variables

		NormalizeEditor editor;

		#endregion

		#region Constructors

		public NormalizedSettingsForm( DataSet normalizeData ) {
			//
			// Required for Windows Forms Designer support
			//
			InitializeComponent();
			// This must run after InitializeComponent, because the controls handed to the editor
			// are still null before that call.
			editor = new NormalizeEditor( new NormalizeData( normalizeData ), normalizeList,
				valueLabel, valueEdit, unitLabel, unitEdit );
		}

		#endregion

		#region Methods
		#region Protected Methods

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if( components != null ) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Display-state callbacks: showing the form starts the editor and hiding it stops the
		/// editor, so a listener has to deliver OnShow before OnHide.
		/// </summary>
		void IDisplayStateListener.OnShow() { editor.Start(); }

		void IDisplayStateListener.OnHide() { editor.Stop(); }

		#endregion
		#region Designer Generated Code

		private System.ComponentModel.Container components;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox unitEdit;
		private System.Windows.Forms.Label unitLabel;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.ComboBox normalizeList;
		private System.Windows.Forms.Label valueLabel;
		private GaltaVan.UI.FormattedEdit valueEdit;

		private void InitializeComponent() {
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.valueLabel = new System.Windows.Forms.Label();
			this.normalizeList = new System.Windows.Forms.ComboBox();
			this.label16 = new System.Windows.Forms.Label();
			this.unitLabel = new System.Windows.Forms.Label();
			this.valueEdit = new GaltaVan.UI.FormattedEdit();
			this.unitEdit = new System.Windows.Forms.TextBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange( new System.Windows.Forms.Control[] {
																					 this.
																						 valueLabel,
																					 this.
																						 normalizeList,
																					 this.
																						 label16,
																					 this.
																						 unitLabel,
																					 this.
																						 valueEdit,
																					 this.
																						 unitEdit} );
			this.groupBox1.Location = new System.Drawing.Point( 10, 10 );
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size( 352, 86 );
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Normalized signal";
			// 
			// valueLabel
			// 
			this.valueLabel.Enabled = false;
			this.valueLabel.Location = new System.Drawing.Point( 116, 56 );
			this.valueLabel.Name = "valueLabel";
			this.valueLabel.Size = new System.Drawing.Size( 50, 14 );
			this.valueLabel.TabIndex = 0;
			this.valueLabel.Text = "Value:";
			this.valueLabel.UseMnemonic = false;
			// 
			// normalizeList
			// 
			this.normalizeList.DropDownStyle =
				System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.normalizeList.Items.AddRange( new object[] {
																"Total sample mass",
																"Mass of component - Unnamed component 1",
																"Mass of component - Rubber",
																"Volume of component - Oil ",
																"Specified value and unit"} );
			this.normalizeList.Location = new System.Drawing.Point( 116, 20 );
			this.normalizeList.Name = "normalizeList";
			this.normalizeList.Size = new System.Drawing.Size( 218, 21 );
			this.normalizeList.TabIndex = 3;
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point( 10, 24 );
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size( 102, 14 );
			this.label16.TabIndex = 2;
			this.label16.Text = "Normalize using:";
			// 
			// unitLabel
			// 
			this.unitLabel.Enabled = false;
			this.unitLabel.Location = new System.Drawing.Point( 224, 56 );
			this.unitLabel.Name = "unitLabel";
			this.unitLabel.Size = new System.Drawing.Size( 42, 14 );
			this.unitLabel.TabIndex = 1;
			this.unitLabel.Text = "Unit:";
			this.unitLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.unitLabel.UseMnemonic = false;
			// 
			// valueEdit
			// 
			this.valueEdit.Location = new System.Drawing.Point( 172, 52 );
			this.valueEdit.Name = "valueEdit";
			this.valueEdit.ParsePrefix = false;
			this.valueEdit.Size = new System.Drawing.Size( 50, 20 );
			this.valueEdit.TabIndex = 4;
			this.valueEdit.Undefined = false;
			// 
			// unitEdit
			// 
			this.unitEdit.Location = new System.Drawing.Point( 278, 52 );
			this.unitEdit.Name = "unitEdit";
			this.unitEdit.Size = new System.Drawing.Size( 54, 20 );
			this.unitEdit.TabIndex = 5;
			this.unitEdit.Text = "";
			// 
			// NormalizedSettingsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 410, 247 );
			this.Controls.AddRange( new System.Windows.Forms.Control[] {
																		   this.
																			   groupBox1} );
			this.Name = "NormalizedSettingsForm";
			this.Text = "NormalizedSettingsForm";
			this.groupBox1.ResumeLayout( false );
			this.ResumeLayout( false );
		}

		#endregion

		#endregion
	}
}
