/*
 * Edits a group's name, description and members in a dialog. The caller sets UserManager, GroupId
 * and the current values, shows the form, and after OK reads GroupName, GroupDescription and
 * Members. Add opens BrowseUserForm with the user manager as searcher and adds the picked
 * entities, while AddMember drops duplicates and the group itself.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Shows and edits a group: its name, description and members, which are added by browsing
	/// the user manager's users and groups. A group must have a name.
	/// </summary>
	public class GroupPropertiesForm : Form
	{
		private TextBox tbName;
		private TextBox tbDescription;
		private ListView membersList;
		private Button addButton;
		private Button removeButton;
		private Button okButton;
		private Button cancelButton;

		private IUserManager userManager;
		/// <summary>
		/// Empty by default; used only to keep the group out of its own member list.
		/// </summary>
		private UserId groupId = UserId.Empty;

		public GroupPropertiesForm()
		{
			InitializeComponent();
		}

		public IUserManager UserManager
		{
			get { return userManager; }
			set { userManager = value; }
		}

		public UserId GroupId
		{
			get { return groupId; }
			set { groupId = value; }
		}

		public string GroupName
		{
			get { return tbName.Text.Trim(); }
			set { tbName.Text = value; }
		}

		public string GroupDescription
		{
			get { return tbDescription.Text; }
			set { tbDescription.Text = value; }
		}

		public DomainEntityInfo[] Members
		{
			get
			{
				// Members are read from the row tags in list order.
				DomainEntityInfo[] members = new DomainEntityInfo[membersList.Items.Count];
				for(int i = 0; i < members.Length; i++)
					members[i] = (DomainEntityInfo)membersList.Items[i].Tag;
				return members;
			}
			set
			{
				// Setting replaces the whole list; null leaves it empty, and duplicates in the
				// array are added only once.
				membersList.Items.Clear();
				if(value != null)
				{
					foreach(DomainEntityInfo member in value)
						AddMember(member);
				}
			}
		}

		private void AddMember(DomainEntityInfo member)
		{
			foreach(ListViewItem existing in membersList.Items)
			{
				// Duplicates are found with the entity's Equals against each row's tag.
				if(existing.Tag.Equals(member))
					return;
			}
			ListViewItem item = new ListViewItem(new string[] { member.Name,
				member.EntityType == EntityType.Group ? "Group" : "User" });
			item.Tag = member;
			membersList.Items.Add(item);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label nameLabel = new Label();
			nameLabel.Location = new Point(12, 15);
			nameLabel.Size = new Size(90, 20);
			nameLabel.Text = "Name:";
			this.tbName = new TextBox();
			this.tbName.Location = new Point(110, 12);
			this.tbName.Size = new Size(230, 20);
			this.tbName.Name = "tbName";
			Label descriptionLabel = new Label();
			descriptionLabel.Location = new Point(12, 43);
			descriptionLabel.Size = new Size(90, 20);
			descriptionLabel.Text = "Description:";
			this.tbDescription = new TextBox();
			this.tbDescription.Location = new Point(110, 40);
			this.tbDescription.Size = new Size(230, 20);
			this.tbDescription.Name = "tbDescription";
			Label membersLabel = new Label();
			membersLabel.Location = new Point(12, 70);
			membersLabel.Size = new Size(90, 20);
			membersLabel.Text = "Members:";

			this.membersList = new ListView();
			this.membersList.Location = new Point(12, 92);
			this.membersList.Size = new Size(328, 140);
			this.membersList.Name = "membersList";
			this.membersList.View = View.Details;
			this.membersList.FullRowSelect = true;
			this.membersList.Columns.Add("Name", 220, HorizontalAlignment.Left);
			this.membersList.Columns.Add("Type", 80, HorizontalAlignment.Left);

			this.addButton = new Button();
			this.addButton.Location = new Point(12, 240);
			this.addButton.Name = "addButton";
			this.addButton.Text = "Add...";
			this.addButton.Click += new EventHandler(this.addButton_Click);
			this.removeButton = new Button();
			this.removeButton.Location = new Point(93, 240);
			this.removeButton.Name = "removeButton";
			this.removeButton.Text = "Remove";
			this.removeButton.Click += new EventHandler(this.removeButton_Click);

			this.okButton = new Button();
			this.okButton.Location = new Point(184, 276);
			this.okButton.Name = "okButton";
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(265, 276);
			this.cancelButton.Text = "Cancel";

			this.Controls.AddRange(new Control[] { nameLabel, this.tbName, descriptionLabel, this.tbDescription,
				membersLabel, this.membersList, this.addButton, this.removeButton, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(352, 310);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GroupPropertiesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Group Properties";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void addButton_Click(object sender, EventArgs e)
		{
			using(BrowseUserForm form = new BrowseUserForm())
			{
				// Only the searcher is set, so the browse dialog searches all entity kinds.
				form.EntitySearcher = userManager;
				if(form.ShowDialog(this) == DialogResult.OK)
				{
					foreach(DomainEntityInfo entity in form.GetSelectedEntities())
					{
						// Skips the group being edited, so it never becomes its own member.
						if(entity.EntityId != groupId)
							AddMember(entity);
					}
				}
			}
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			// The selected rows are copied first, because removing items while enumerating
			// SelectedItems would change that collection.
			ArrayList selected = new ArrayList(membersList.SelectedItems);
			foreach(ListViewItem item in selected)
				membersList.Items.Remove(item);
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// GroupName is trimmed, so a name of only spaces is rejected.
			if(GroupName.Length == 0)
			{
				MessageBox.Show(this, "You must enter a group name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
