/*
 * A modal dialog whose OK handler turns the typed administrator names into directory entities. It
 * closes with OK only when at least one entity was found; the caller then reads DefaultDomain and
 * GetAdminEntities.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Asks for the default domain and the directory users or groups that administer the security
	/// server when it turns to directory accounts. The names are looked up with AdEntitySearcher,
	/// which finds no domain here, so no administrator can be chosen on these machines.
	/// </summary>
	public class SelectAdAdminForm : Form
	{
		private TextBox tbDefaultDomain;
		private TextBox tbAdministrators;
		private Button okButton;
		private Button cancelButton;
		/// <summary>
		/// Starts empty, so GetAdminEntities returns an empty array rather than null after Cancel;
		/// the getter hands out a copy of the array, so callers cannot change this one.
		/// </summary>
		private DomainEntityInfo[] adminEntities = new DomainEntityInfo[0];

		public SelectAdAdminForm()
		{
			InitializeComponent();
		}

		public string DefaultDomain
		{
			get { return tbDefaultDomain.Text; }
		}

		public DomainEntityInfo[] GetAdminEntities()
		{
			return (DomainEntityInfo[])adminEntities.Clone();
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label l1 = new Label();
			l1.Location = new Point(12, 15);
			l1.Size = new Size(120, 20);
			l1.Text = "Default domain:";
			this.tbDefaultDomain = new TextBox();
			this.tbDefaultDomain.Location = new Point(140, 12);
			this.tbDefaultDomain.Size = new Size(200, 20);
			Label l2 = new Label();
			l2.Location = new Point(12, 43);
			l2.Size = new Size(120, 20);
			l2.Text = "Administrators:";
			this.tbAdministrators = new TextBox();
			this.tbAdministrators.Location = new Point(140, 40);
			this.tbAdministrators.Size = new Size(200, 20);

			this.okButton = new Button();
			this.okButton.Location = new Point(184, 72);
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(265, 72);
			this.cancelButton.Text = "Cancel";

			this.Controls.AddRange(new Control[] { l1, this.tbDefaultDomain, l2, this.tbAdministrators,
				this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(352, 106);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectAdAdminForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Active Directory Administrators";
			this.ResumeLayout(false);
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			UsersTextParser parser = new UsersTextParser(new AdEntitySearcher(), tbAdministrators.Text, SearchEntity.All);
			if(!parser.Parse(this, Text, true))
				return;
			adminEntities = parser.GetParsedEntities();
			// A successful parse may still yield no entities; the dialog then stays open with a
			// warning instead of closing with an empty list.
			if(adminEntities.Length == 0)
			{
				MessageBox.Show(this, "You must select a user or group as an administrator.", Text,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
