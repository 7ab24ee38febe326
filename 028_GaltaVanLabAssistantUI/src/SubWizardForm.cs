using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Wizard form that carries an id.
	/// </summary>
	public class SubWizardForm : WizardForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// -1 is the default and matches the DefaultValue attribute, so the designer does not
		/// serialize an unset id.
		/// </summary>
		private int id = -1;

		public SubWizardForm()
		{
			InitializeComponent();
		}

		[DefaultValue(-1)]
		public int Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		/// <summary>
		/// Empty hook for derived forms to override.
		/// </summary>
		public virtual void Reanimate()
		{
		}

		/// <summary>
		/// Empty hook for derived forms to override.
		/// </summary>
		public virtual void UndoStart()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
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
