/*
 * Shows a block of text in a modal dialog with a read-only, vertically scrolling box and a Done
 * button that closes it with an OK result. Every Show overload ends in the owner, text and caption
 * version. That version builds the form, sets the owner if one is given, shows it through
 * BaseUIProvider.ShowDialog and disposes it once that call returns.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	/// <summary>
	/// Summary description for TextViewerForm.
	/// </summary>
	public class TextViewerForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button buttonDone;
		private System.Windows.Forms.TextBox editText;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TextViewerForm(string text, string caption)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// With a null caption, the form keeps the designer title "TextViewer".
			if(caption != null)
				this.Text = caption;
			
			// Replaces the designer placeholder text "textBox1".
			this.editText.Text = text;

			// Clears any selection after Text is set, so the text does not open highlighted.
			this.editText.SelectionLength = 0;
		}

		public static void Show(Form owner, string text, string caption)
		{
			using(TextViewerForm form = new TextViewerForm(text, caption))
			{
				if(owner != null)
					form.Owner = owner;

				BaseUIProvider.ShowDialog(form);
			}
		}

		public static void Show(string text, string caption)
		{
			Show(null, text, caption);
		}
		
		public static void Show(Form owner, string text)
		{
			Show(owner, text, null);
		}
			
		public static void Show(string text)
		{
			Show(text, null);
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

			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.editText = new System.Windows.Forms.TextBox();
			this.buttonDone = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// editText
			// 
			this.editText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.editText.Location = new System.Drawing.Point(14, 16);
			this.editText.Multiline = true;
			this.editText.Name = "editText";
			this.editText.ReadOnly = true;
			this.editText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.editText.Size = new System.Drawing.Size(636, 388);
			this.editText.TabIndex = 0;
			this.editText.Text = "textBox1";
			// 
			// buttonDone
			// 
			this.buttonDone.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonDone.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonDone.Location = new System.Drawing.Point(574, 418);
			this.buttonDone.Name = "buttonDone";
			this.buttonDone.TabIndex = 1;
			this.buttonDone.Text = "Done";
			// 
			// TextViewerForm
			// 
			this.AcceptButton = this.buttonDone;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(664, 454);
			this.Controls.Add(this.buttonDone);
			this.Controls.Add(this.editText);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TextViewerForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TextViewer";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
