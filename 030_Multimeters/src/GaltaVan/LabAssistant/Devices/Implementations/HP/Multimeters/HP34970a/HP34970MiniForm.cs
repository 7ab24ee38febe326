using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	/// <summary>
	/// Summary description for HP34970MiniForm.
	/// </summary>
	public class HP34970MiniForm : Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components;
		private PictureBox pictureBox;

		/// <summary>
		/// The device argument is not used; the form only shows the instrument picture.
		/// </summary>
		public HP34970MiniForm(Device device)
		{
			InitializeComponent();
			// The bitmap is loaded from resources stored next to this type; the picture box
			// centres it inside its 32 by 32 area on the 128 by 80 form.
			pictureBox.Image = ImageLoader.loadBitmapFromResource
				(typeof (HP34970MiniForm), "hpmm_lg.bmp", true);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		override protected void Dispose(bool disposing)
		{
			// Only the components container is disposed here; the picture box goes away with the
			// form's controls.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose (disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.pictureBox = new System.Windows.Forms.PictureBox();

			this.Text = "HP34970AMiniForm";
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ClientSize = new System.Drawing.Size(128, 80);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;

			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(48, 24);
			this.pictureBox.Size = new System.Drawing.Size(32, 32);
			this.pictureBox.TabIndex = 0;
			this.pictureBox.TabStop = false;
			this.pictureBox.Text = "pictureBox1";
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;

			this.Controls.AddRange(new Control[] {
													 this.pictureBox,
												 });

		}
		#endregion
	}
}
