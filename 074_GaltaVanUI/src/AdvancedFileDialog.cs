/*
 * Builds a WinForms form in code and runs it as a modal file picker. The folder bar and file list
 * sit in filesPanel, and an optional template form sits in templatePanel. ShowDialog picks the
 * starting folder and calls setFolder, which refreshes the list through fillList. The selection
 * fills the name edit, and okButton_Click turns the typed or selected names into full paths,
 * checks them with acceptFiles and raises FileOk before closing. The filter string and filterIndex
 * decide both which files fillList shows and which extension withExtension adds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// File dialog that its owner can extend: a template form set with SetTemplateForm is shown
	/// inside it under the file list, and the owner follows the folder, the selection and the
	/// filter through events, may refuse the choice in FileOk, or may end the dialog by setting
	/// DialogResult. The dialog lists the current folder's subfolders and the files that the
	/// chosen filter matches.
	/// </summary>
	public abstract class AdvancedFileDialog : Component
	{
		/// <summary>The name of a template control that takes the dialog's folder bar and file list,
		/// as a Windows file dialog template's control stc32 places the standard controls.</summary>
		public const string StandardControlsName = "stc32";

		/// <summary>
		/// Kept for the dialog's whole life, so settings and the template stay in place between
		/// ShowDialog calls.
		/// </summary>
		private readonly Form form = new Form();
		private readonly Panel filesPanel = new Panel();
		private readonly Label fileLabel = new Label { Text = "File name:", AutoSize = true };
		private readonly TextBox folderEdit = new TextBox();
		private readonly ListView list = new ListView();
		private readonly TextBox fileEdit = new TextBox();
		private readonly ComboBox filterCombo = new ComboBox();
		private readonly Button okButton = new Button();
		private readonly Panel templatePanel = new Panel();
		/// <summary>
		/// The current folder as a full path; empty until the first ShowDialog.
		/// </summary>
		private string folder = "";
		private string filter = "";
		/// <summary>
		/// One-based, as the Filter setter and currentPatterns expect.
		/// </summary>
		private int filterIndex = 1;
		private string fileName = "";
		private string[] fileNames = new string[0];
		private bool addExtension = true;
		private bool alwaysAddExtension;
		private bool checkFileExists;
		private string defaultExt = "";
		private string initialDir = "";
		private bool showFileEdit = true;

		public event EventHandler SelectionChanged;
		public event EventHandler FolderChanged;
		public event EventHandler FilterIndexChanged;
		public event CancelEventHandler FileOk;

		protected AdvancedFileDialog()
		{
			form.StartPosition = FormStartPosition.CenterParent;
			form.ShowInTaskbar = false;
			form.MinimizeBox = false;
			form.Size = new Size(560, 420);
			// Mono disables every other open form while a dialog is shown, the template form inside
			// this one too.
			form.Shown += delegate { foreach (Control template in templatePanel.Controls) template.Enabled = true; };

			Panel top = new Panel();
			top.Dock = DockStyle.Top;
			top.Height = 28;
			Button up = new Button();
			up.Text = "Up";
			up.Dock = DockStyle.Right;
			up.Width = 50;
			// At a root, GetDirectoryName gives null, so Up does nothing there.
			up.Click += delegate { string parent = Path.GetDirectoryName(folder); if (!string.IsNullOrEmpty(parent)) setFolder(parent); };
			folderEdit.Dock = DockStyle.Fill;
			folderEdit.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return && Directory.Exists(folderEdit.Text)) setFolder(folderEdit.Text); };
			top.Controls.Add(folderEdit);
			top.Controls.Add(up);

			list.Dock = DockStyle.Fill;
			list.View = View.Details;
			list.FullRowSelect = true;
			list.HideSelection = false;
			list.Columns.Add("Name", 300);
			list.Columns.Add("Size", 90, HorizontalAlignment.Right);
			list.Columns.Add("Modified", 130);
			list.SelectedIndexChanged += new EventHandler(list_SelectedIndexChanged);
			list.DoubleClick += new EventHandler(list_DoubleClick);

			TableLayoutPanel bottom = new TableLayoutPanel();
			bottom.Dock = DockStyle.Bottom;
			bottom.ColumnCount = 3;
			bottom.RowCount = 2;
			bottom.Height = 62;
			bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
			bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
			fileEdit.Dock = DockStyle.Fill;
			filterCombo.Dock = DockStyle.Fill;
			filterCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			filterCombo.SelectedIndexChanged += new EventHandler(filterCombo_SelectedIndexChanged);
			okButton.Text = "OK";
			okButton.Click += new EventHandler(okButton_Click);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			bottom.Controls.Add(fileLabel, 0, 0);
			bottom.Controls.Add(fileEdit, 1, 0);
			bottom.Controls.Add(okButton, 2, 0);
			bottom.Controls.Add(new Label { Text = "Files of type:", AutoSize = true }, 0, 1);
			bottom.Controls.Add(filterCombo, 1, 1);
			bottom.Controls.Add(cancel, 2, 1);
			form.AcceptButton = okButton;
			form.CancelButton = cancel;

			templatePanel.Dock = DockStyle.Bottom;
			// A height of 0 hides the template area until SetTemplateForm gives it one.
			templatePanel.Height = 0;

			// Docking is processed in the reverse of the order controls are added. filesPanel,
			// added first, is laid out last and fills whatever the bottom and template panels
			// leave; inside filesPanel, the list likewise fills the space below top.
			filesPanel.Dock = DockStyle.Fill;
			filesPanel.Controls.Add(list);
			filesPanel.Controls.Add(top);
			form.Controls.Add(filesPanel);
			form.Controls.Add(templatePanel);
			form.Controls.Add(bottom);
		}

		public string Title { get { return form.Text; } set { form.Text = value; } }
		public int Width { get { return form.Width; } set { form.Width = value; } }
		public int Height { get { return form.Height; } set { form.Height = value; } }
		public bool AddExtension { get { return addExtension; } set { addExtension = value; } }
		/// <summary>Adds the filter's extension even to names that have another one.</summary>
		public bool AlwaysAddExtension { get { return alwaysAddExtension; } set { alwaysAddExtension = value; } }
		public bool CheckFileExists { get { return checkFileExists; } set { checkFileExists = value; } }
		/// <summary>
		/// Stored without a leading dot, so ".txt" and "txt" both give txt.
		/// </summary>
		public string DefaultExt { get { return defaultExt; } set { defaultExt = (value ?? "").TrimStart('.'); } }
		public string InitialDir { get { return initialDir; } set { initialDir = value ?? ""; } }

		public bool ShowFileEdit
		{
			get { return showFileEdit; }
			set { showFileEdit = value; fileEdit.Visible = value; fileLabel.Visible = value; }
		}

		/// <summary>"Description|*.a;*.b|..." pairs.</summary>
		public string Filter
		{
			get { return filter; }
			set
			{
				filter = value ?? "";
				filterCombo.Items.Clear();
				string[] parts = filter.Split('|');
				// Takes the description of each pair; a last description that has no pattern is
				// dropped, so "A|*.a|B" lists only A.
				for (int i = 0; i + 1 < parts.Length; i += 2)
					filterCombo.Items.Add(parts[i]);
				if (filterCombo.Items.Count > 0)
					filterCombo.SelectedIndex = Math.Min(Math.Max(filterIndex, 1), filterCombo.Items.Count) - 1;
			}
		}

		/// <summary>The chosen filter, from 1.</summary>
		public int FilterIndex
		{
			get { return filterIndex; }
			set
			{
				filterIndex = value;
				// An index outside the list is still stored, and currentPatterns then falls back
				// to "*".
				if (value >= 1 && value <= filterCombo.Items.Count)
					filterCombo.SelectedIndex = value - 1;
			}
		}

		public string FileName
		{
			get { return fileName; }
			// The edit shows only the name part, while FileName keeps the full value.
			set { fileName = value ?? ""; fileEdit.Text = Path.GetFileName(fileName); }
		}

		public string[] FileNames
		{
			// Returns a copy, so callers cannot change the dialog's result array.
			get { return (string[])fileNames.Clone(); }
		}

		/// <summary>Full path of the file selected in the list; "" where none is.</summary>
		public string SelectedFilePath
		{
			get
			{
				foreach (ListViewItem item in list.SelectedItems)
					if (item.Tag is FileInfo)
						return ((FileInfo)item.Tag).FullName;
				return "";
			}
		}

		public string SelectedFolderPath
		{
			get { return folder; }
		}

		/// <summary>Setting a result while the dialog is shown ends it with that result.</summary>
		public DialogResult DialogResult
		{
			get { return form.DialogResult; }
			set { form.DialogResult = value; }
		}

		protected virtual bool MultiselectFiles
		{
			get { return false; }
		}

		/// <summary>Shows the template form's contents inside the dialog, under the file list.</summary>
		public void SetTemplateForm(Form template)
		{
			templatePanel.Controls.Clear();
			// An earlier template that had an stc32 control took filesPanel. It is moved back here
			// and put at child index 0, so it again docks last and fills the form.
			if (filesPanel.Parent != form)
			{
				form.Controls.Add(filesPanel);
				form.Controls.SetChildIndex(filesPanel, 0);
				templatePanel.Dock = DockStyle.Bottom;
			}
			if (template == null)
			{
				templatePanel.Height = 0;
				return;
			}
			// A Form can be added to another control only once it is no longer top-level.
			template.TopLevel = false;
			template.FormBorderStyle = FormBorderStyle.None;
			template.Dock = DockStyle.Fill;
			Control[] standard = template.Controls.Find(StandardControlsName, true);
			if (standard.Length > 0)
			{
				// The template takes the dialog's room and holds the folder bar and file list itself.
				standard[0].Controls.Add(filesPanel);
				// filesPanel has left the form, so templatePanel now fills the room it had.
				templatePanel.Dock = DockStyle.Fill;
			}
			// Read before the template is parented to the panel, so this is the template's own
			// designed height.
			templatePanel.Height = template.ClientSize.Height;
			templatePanel.Controls.Add(template);
			template.Visible = true;
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			// Read from the virtual property on every show, so a subclass decides whether several
			// files can be selected.
			list.MultiSelect = MultiselectFiles;
			string start = initialDir;
			// A rooted FileName takes precedence over InitialDir; a missing or empty folder gives
			// the process's current directory.
			if (fileName.Length > 0 && Path.IsPathRooted(fileName))
				start = Path.GetDirectoryName(fileName);
			setFolder(Directory.Exists(start) ? Path.GetFullPath(start) : Directory.GetCurrentDirectory());
			return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
		}

		/// <summary>Shows the folder's subfolders and the files that the current filter matches.</summary>
		protected void setFolder(string path)
		{
			// folder is set first because fillList reads it, and FolderChanged is raised only
			// after the list is filled.
			folder = path;
			folderEdit.Text = path;
			fillList();
			if (FolderChanged != null)
				FolderChanged(this, EventArgs.Empty);
		}

		private string[] currentPatterns()
		{
			string[] parts = filter.Split('|');
			// The pattern for filter n is part 2n-1: with "Text|*.txt|All|*.*" and index 2, part 3
			// gives "*.*"; when there is no such part, the result is "*".
			int i = 2 * (filterIndex - 1) + 1;
			if (i < 1 || i >= parts.Length)
				return new string[] { "*" };
			return parts[i].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private void fillList()
		{
			list.BeginUpdate();
			list.Items.Clear();
			// An error reading the folder ends the listing early, keeping the items added so far,
			// instead of failing the dialog.
			try
			{
				DirectoryInfo dir = new DirectoryInfo(folder);
				// Subfolders always come first and are never filtered.
				foreach (DirectoryInfo sub in dir.GetDirectories())
				{
					ListViewItem item = new ListViewItem(new string[] { sub.Name, "", sub.LastWriteTime.ToString("g") });
					item.Tag = sub;
					list.Items.Add(item);
				}
				// Keyed by name with case ignored, so a file matched by two patterns is listed
				// once and files appear sorted by name.
				SortedDictionary<string, FileInfo> files = new SortedDictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
				foreach (string pattern in currentPatterns())
					foreach (FileInfo file in dir.GetFiles(pattern.Trim()))
						files[file.Name] = file;
				foreach (FileInfo file in files.Values)
				{
					ListViewItem item = new ListViewItem(new string[] { file.Name, file.Length.ToString("N0"), file.LastWriteTime.ToString("g") });
					item.Tag = file;
					list.Items.Add(item);
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			list.EndUpdate();
		}

		private void list_SelectedIndexChanged(object sender, EventArgs e)
		{
			List<string> names = new List<string>();
			foreach (ListViewItem item in list.SelectedItems)
				if (item.Tag is FileInfo)
					names.Add(((FileInfo)item.Tag).Name);
			if (names.Count > 0)
				fileEdit.Text = names.Count == 1 ? names[0] : "\"" + string.Join("\" \"", names.ToArray()) + "\"";
			if (SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
		}

		private void list_DoubleClick(object sender, EventArgs e)
		{
			if (list.SelectedItems.Count != 1)
				return;
			// A folder is opened; a file is accepted by the same path as the OK button.
			DirectoryInfo dir = list.SelectedItems[0].Tag as DirectoryInfo;
			if (dir != null)
				setFolder(dir.FullName);
			else
				okButton.PerformClick();
		}

		private void filterCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			int index = filterCombo.SelectedIndex + 1;
			// Returns early when nothing changed, as when the Filter setter reselects the current
			// filter.
			if (index == filterIndex)
				return;
			filterIndex = index;
			// Before the first ShowDialog there is no folder to list.
			if (folder.Length > 0)
				fillList();
			if (FilterIndexChanged != null)
				FilterIndexChanged(this, EventArgs.Empty);
		}

		/// <summary>The name with the filter's (or the default) extension added as the settings ask.</summary>
		protected string withExtension(string name)
		{
			if (!addExtension)
				return name;
			string ext = defaultExt;
			string[] patterns = currentPatterns();
			// Only a plain first pattern such as "*.txt" gives an extension; "*.*" or "*.t?t"
			// leave DefaultExt in use.
			if (patterns.Length > 0 && patterns[0].StartsWith("*.") && patterns[0].IndexOfAny(new char[] { '*', '?' }, 2) < 0)
				ext = patterns[0].Substring(2);
			if (ext.Length == 0)
				return name;
			string current = Path.GetExtension(name);
			// With ext txt, "notes" becomes "notes.txt"; "notes.md" stays as it is unless
			// AlwaysAddExtension is set, which gives "notes.md.txt"; "notes.TXT" always stays.
			if (current.Length == 0 || alwaysAddExtension && !current.Equals("." + ext, StringComparison.OrdinalIgnoreCase))
				return name + "." + ext;
			return name;
		}

		/// <summary>Whether the chosen files may be taken; a subclass adds its own checks.</summary>
		protected virtual bool acceptFiles(string[] paths)
		{
			if (checkFileExists)
			{
				foreach (string path in paths)
				{
					if (!File.Exists(path))
					{
						// Stops at the first missing file and keeps the dialog open.
						MessageBox.Show(form, path + " does not exist.", form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return false;
					}
				}
			}
			return true;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Return in the folder bar comes here as the accept button: it opens the typed folder.
			if (folderEdit.Text != folder && Directory.Exists(folderEdit.Text))
			{
				setFolder(Path.GetFullPath(folderEdit.Text));
				return;
			}
			List<string> paths = new List<string>();
			string typed = fileEdit.Text.Trim();
			if (typed.StartsWith("\""))
			{
				// Splitting on quotes leaves the names and the spaces between them; the spaces
				// trim to nothing and are skipped. Quoted names get no extension added.
				foreach (string part in typed.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries))
					if (part.Trim().Length > 0)
						paths.Add(Path.Combine(folder, part.Trim()));
			}
			else if (typed.Length > 0)
			{
				// A rooted typed path replaces the folder in Path.Combine.
				string path = Path.Combine(folder, typed);
				if (Directory.Exists(path))
				{
					setFolder(Path.GetFullPath(path));
					// Cleared so the folder name is not taken as a file name on the next OK.
					fileEdit.Text = "";
					return;
				}
				paths.Add(withExtension(path));
			}
			else if (!showFileEdit)
			{
				foreach (ListViewItem item in list.SelectedItems)
					if (item.Tag is FileInfo)
						paths.Add(((FileInfo)item.Tag).FullName);
			}
			// With the name edit shown, no names means the dialog stays open and acceptFiles is
			// not called. With the edit hidden, an empty selection still reaches acceptFiles and
			// can close the dialog with no file.
			if (showFileEdit && paths.Count == 0 || !acceptFiles(paths.ToArray()))
				return;
			// The results are set before FileOk so its handlers can read FileName and FileNames; a
			// handler that cancels keeps the dialog open.
			fileNames = paths.ToArray();
			fileName = fileNames.Length > 0 ? fileNames[0] : "";
			CancelEventArgs args = new CancelEventArgs();
			if (FileOk != null)
				FileOk(this, args);
			if (!args.Cancel)
				form.DialogResult = System.Windows.Forms.DialogResult.OK;
		}

		protected override void Dispose(bool disposing)
		{
			// Disposing the form also disposes the controls inside it, including a hosted template
			// form.
			if (disposing)
				form.Dispose();
			base.Dispose(disposing);
		}
	}
}
