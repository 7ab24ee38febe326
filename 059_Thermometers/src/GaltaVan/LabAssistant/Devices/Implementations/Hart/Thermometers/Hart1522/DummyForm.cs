using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522
{
	/// <summary>
	/// Summary description for DummyForm.
	/// </summary>
	public class DummyForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;

		/// <summary>
		/// An empty 300 by 300 form with no controls and no device binding.
		/// </summary>
		public DummyForm()
		{
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// The base class must run last so that its own disposal follows that of the
			// components.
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
			this.Size = new System.Drawing.Size(300,300);
			this.Text = "DummyForm";
		}

		#endregion
	}
}
