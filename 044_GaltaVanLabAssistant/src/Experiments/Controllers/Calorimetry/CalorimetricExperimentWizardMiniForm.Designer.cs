namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry {
	/// <summary>
	/// Summary description for CalorimetricExperimentWizardMiniForm.
	/// </summary>
	public partial class CalorimetricExperimentWizardMiniForm {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if( disposing && (components != null) ) {
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(CalorimetricExperimentWizardMiniForm));
			this.AutoScaleBaseSize = new System.Drawing.Size(4, 11);
			this.ClientSize = new System.Drawing.Size(132, 100);
			this.Name = "CalorimetricExperimentWizardMiniForm";
			this.Picture = ((System.Drawing.Image)(resources.GetObject("$this.Picture")));

		}
		#endregion

	}
}
