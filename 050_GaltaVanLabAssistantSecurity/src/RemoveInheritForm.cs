/*
 * A fixed dialog whose buttons close it with Yes, No or Cancel; the caller reads the choice from
 * ShowDialog, where Enter means Copy and Escape means Cancel.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Asks what becomes of the inherited permissions when an object stops inheriting from its
	/// parent: Copy (Yes) keeps them as the object's own, Remove (No) drops them, Cancel keeps
	/// inheriting.
	/// </summary>
	public class RemoveInheritForm : Form
	{
		public RemoveInheritForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label message = new Label();
			message.Location = new Point(12, 12);
			message.Size = new Size(350, 60);
			message.Text = "The object will no longer inherit the permissions of its parent. Copy the inherited " +
				"permissions to the object, or remove them and keep only the permissions set on the object?";

			Button copyButton = new Button();
			copyButton.DialogResult = DialogResult.Yes;
			copyButton.Location = new Point(125, 80);
			copyButton.Name = "copyButton";
			copyButton.Text = "Copy";
			Button removeButton = new Button();
			removeButton.DialogResult = DialogResult.No;
			removeButton.Location = new Point(206, 80);
			removeButton.Name = "removeButton";
			removeButton.Text = "Remove";
			Button cancelButton = new Button();
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(287, 80);
			cancelButton.Name = "cancelButton";
			cancelButton.Text = "Cancel";

			this.Controls.AddRange(new Control[] { message, copyButton, removeButton, cancelButton });
			this.AcceptButton = copyButton;
			this.CancelButton = cancelButton;
			this.ClientSize = new Size(374, 114);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RemoveInheritForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Inherited Permissions";
			this.ResumeLayout(false);
		}
	}
}
