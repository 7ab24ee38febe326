/*
 * Lets the user search for users and groups and pick some of them. Find fills the list from the
 * searcher, and selecting rows replaces the selection and the text box. OK checks whether the box
 * still shows the selected names; if it was edited, the names are parsed again through the
 * searcher. The caller sets EntitySearcher, and optionally SearchEntities and an initial
 * selection, then reads GetSelectedEntities after OK.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Finds users and groups through an entity searcher and lets the user pick some of them.
	/// Typing names in the box instead picks the entities that those names match.
	/// </summary>
	public class BrowseUserForm : Form
	{
		private Label label1;
		private TextBox tbFilter;
		private Button findButton;
		private ListView resultList;
		private Label label2;
		private TextBox tbEntities;
		private Button okButton;
		private Button cancelButton;

		private IEntitySearcher entitySearcher;
		private SearchEntity searchEntities = SearchEntity.All;
		/// <summary>
		/// Never null: starts empty, and SetSelectedEntities turns null into an empty array.
		/// </summary>
		private DomainEntityInfo[] selectedEntities = new DomainEntityInfo[0];

		public BrowseUserForm()
		{
			InitializeComponent();
		}

		public IEntitySearcher EntitySearcher
		{
			get { return entitySearcher; }
			set { entitySearcher = value; }
		}

		public SearchEntity SearchEntities
		{
			get { return searchEntities; }
			set { searchEntities = value; }
		}

		/// <summary>
		/// The names of the selected entities, separated by "; ".
		/// </summary>
		public string EntitiesText
		{
			get { return tbEntities.Text; }
			set { tbEntities.Text = value; }
		}

		public void SetSelectedEntities(DomainEntityInfo[] entities)
		{
			// A copy is kept so later changes to the caller's array do not alter the selection.
			selectedEntities = entities != null ? (DomainEntityInfo[])entities.Clone() : new DomainEntityInfo[0];
			tbEntities.Text = NamesOf(selectedEntities);
		}

		public DomainEntityInfo[] GetSelectedEntities()
		{
			// Returns a copy so callers cannot alter the stored selection.
			return (DomainEntityInfo[])selectedEntities.Clone();
		}

		private static string NamesOf(DomainEntityInfo[] entities)
		{
			string[] names = new string[entities.Length];
			for(int i = 0; i < names.Length; i++)
				names[i] = entities[i].Name;
			// For example, Ann and Bob give "Ann; Bob", and no entities give an empty string.
			return string.Join("; ", names);
		}

		/// <summary>
		/// Enter runs Find instead of OK, and activating a result row runs the same handler as the
		/// OK button.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.tbFilter = new TextBox();
			this.findButton = new Button();
			this.resultList = new ListView();
			this.label2 = new Label();
			this.tbEntities = new TextBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();

			this.label1.Location = new Point(12, 15);
			this.label1.Size = new Size(80, 20);
			this.label1.Text = "Find:";
			this.tbFilter.Location = new Point(95, 12);
			this.tbFilter.Size = new Size(220, 20);
			this.tbFilter.Name = "tbFilter";
			this.findButton.Location = new Point(325, 10);
			this.findButton.Name = "findButton";
			this.findButton.Text = "Find";
			this.findButton.Click += new EventHandler(this.findButton_Click);

			this.resultList.Location = new Point(12, 40);
			this.resultList.Size = new Size(388, 180);
			this.resultList.Name = "resultList";
			this.resultList.View = View.Details;
			this.resultList.FullRowSelect = true;
			this.resultList.HideSelection = false;
			this.resultList.Columns.Add("Name", 150, HorizontalAlignment.Left);
			this.resultList.Columns.Add("Account", 110, HorizontalAlignment.Left);
			this.resultList.Columns.Add("Type", 70, HorizontalAlignment.Left);
			this.resultList.SelectedIndexChanged += new EventHandler(this.resultList_SelectedIndexChanged);
			this.resultList.ItemActivate += new EventHandler(this.okButton_Click);

			this.label2.Location = new Point(12, 233);
			this.label2.Size = new Size(80, 20);
			this.label2.Text = "Selected:";
			this.tbEntities.Location = new Point(95, 230);
			this.tbEntities.Size = new Size(305, 20);
			this.tbEntities.Name = "tbEntities";

			this.okButton.Location = new Point(244, 262);
			this.okButton.Name = "okButton";
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(325, 262);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Text = "Cancel";

			this.AcceptButton = this.findButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(412, 296);
			this.Controls.AddRange(new Control[] { this.label1, this.tbFilter, this.findButton, this.resultList,
				this.label2, this.tbEntities, this.okButton, this.cancelButton });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BrowseUserForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Select Users or Groups";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void findButton_Click(object sender, EventArgs e)
		{
			// Old results are cleared first; without a searcher the list stays empty and no
			// message is shown.
			resultList.Items.Clear();
			if(entitySearcher == null)
				return;
			foreach(DomainEntityInfo info in entitySearcher.SearchUsersAndGroups(tbFilter.Text, searchEntities))
			{
				ListViewItem item = new ListViewItem(new string[] { info.Name, info.AccountName,
					info.EntityType == EntityType.Group ? "Group" : "User" });
				item.Tag = info;
				resultList.Items.Add(item);
			}
			if(resultList.Items.Count == 0)
				MessageBox.Show(this, "No users or groups found.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void resultList_SelectedIndexChanged(object sender, EventArgs e)
		{
			ArrayList entities = new ArrayList();
			foreach(ListViewItem item in resultList.SelectedItems)
				entities.Add(item.Tag);
			// When every row is deselected, the previous selection and text are kept.
			if(entities.Count > 0)
				SetSelectedEntities((DomainEntityInfo[])entities.ToArray(typeof(DomainEntityInfo)));
		}

		/// <summary>
		/// Closes with the entities that the selected box names (after a hand edit, they are
		/// looked up again); a name that matches no single entity keeps the dialog open.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			// The text is compared with the names of the current selection; "Ann; Bob" for a
			// selection of Ann and Bob counts as unedited and closes at once.
			if(tbEntities.Text != NamesOf(selectedEntities))
			{
				// Without a searcher the edited names cannot be resolved, so OK does nothing.
				if(entitySearcher == null)
					return;
				UsersTextParser parser = new UsersTextParser(entitySearcher, tbEntities.Text, searchEntities);
				if(!parser.Parse(this, Text, true))
					return;
				SetSelectedEntities(parser.GetParsedEntities());
			}
			DialogResult = DialogResult.OK;
		}
	}
}
