/*
 * Lets the user choose where a graph's data series comes from by editing one ExternalValue in
 * place: a source combo box lists data-set roots, a second combo box lists the table values under
 * the chosen root, and two check boxes set whether a copy is saved and whether the value updates
 * automatically. setSourceValue starts the chain by filling the source list, whose selection
 * handler writes the chosen root into the value and refreshes the series list, whose own handler
 * writes the path and raises SourceValueChanged. setInternalReference does not rebuild anything,
 * so its entry appears only when the source list is next built, such as by setSourceValue.
 */
namespace GaltaVan.LabAssistant.Report.Graph
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	using GaltaVan.Documents;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Results;
	using GaltaVan.LabAssistant.UI;
	using static GaltaVan.LabAssistant.DataSets.DataSetUtil;
	using GaltaVan.Util;
	using GaltaVan.UI;

	/// <summary>
	/// A data wizard page.
	/// </summary>
	public class DataPropertiesControl : System.Windows.Forms.UserControl
	{
		public event EventHandler SourceValueChanged;
        /// <summary>
        /// Raised through OnPredefinedCurveChanged; being a public delegate field, holders can also
        /// assign or invoke it directly.
        /// </summary>
        public EventHandler PredefinedCurveChanged;

		/// <summary>
		/// The value being edited; handlers change this object directly, and every handler returns
		/// early while it is null.
		/// </summary>
		private GaltaVan.DataSets.ExternalValue sourceValue;
		private System.Windows.Forms.GroupBox dataGroup;
		private System.Windows.Forms.CheckBox updateCheckBox;
		private System.Windows.Forms.CheckBox saveInternallyCheckBox;
		private System.Windows.Forms.Label label47;
		private System.Windows.Forms.ComboBox valuesListBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.ComboBox sourceListBox;
		private System.Windows.Forms.Label label48;
        private System.Windows.Forms.ComboBox preDefinedComboBox;
        private System.Windows.Forms.Label label29;
        private Button updateNowButton;
        /// <summary>
        /// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		/// <summary>
		/// Root of the data set kept inside the report; listed first under its own label and
		/// skipped in the general reference loop so it appears once.
		/// </summary>
		private RootReference internalReference;

		public DataPropertiesControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		protected virtual void OnPredefinedCurveChanged(EventArgs e)
		{
			if(PredefinedCurveChanged != null)
				PredefinedCurveChanged(this, e);
		}

		protected virtual void OnSourceValueChanged(EventArgs e)
		{
			if(SourceValueChanged != null)
				SourceValueChanged(this, e);
		}

		/// <summary>
		/// Rebuilds the source list in a fixed order: the internal reference, then a snapshot entry
		/// if the value uses its internal copy, then every other root reference. activeIndex ends
		/// as the entry matching the value's current state, or -1 if none matches.
		/// </summary>
		private void updateSourceListBox() 
		{
			if(sourceValue == null)
				return;

			sourceListBox.Items.Clear();
			RootReference[] refs = RootReferencesRetriever.Current.GetAllRootReferences();

			int srcListIndex = 0;

			int activeIndex = -1;
			RootReference activeReference = sourceValue.GetRootReference(false);
			if(internalReference != null) 
			{
				sourceListBox.Items.Add(new RootReferenceEntry(internalReference, true));
				if(activeReference == internalReference)
					activeIndex = srcListIndex;

				srcListIndex++;
			}

			// The source value uses its internal value, so show the entry
			// to represent this value:
			if(sourceValue.IsUsingInternalValue) 
			{
				sourceListBox.Items.Add(new InternalReferenceEntry(sourceValue));
				// Overrides any match found so far, and the loop below only sets activeIndex while
				// it is still -1, so the snapshot entry stays the selected one.
				activeIndex = srcListIndex;
				srcListIndex++;
			}

			for(int i = 0; i < refs.Length; i++) 
			{
				// The internal data set is shown elsewhere.
				if(refs[i] != internalReference) 
				{ 
					sourceListBox.Items.Add(new RootReferenceEntry(refs[i]));

					if(activeIndex < 0 && refs[i] == activeReference)
						activeIndex = srcListIndex;

					srcListIndex++;
				}
			}

			// Assigning SelectedIndex raises the selection handler, which refreshes the series
			// list and check boxes; when the index is unchanged no event fires, so the series list
			// is refreshed here directly.
			if(sourceListBox.SelectedIndex != activeIndex)
				sourceListBox.SelectedIndex = activeIndex;
			else
				updateValuesList();

			updateCheckboxes();
		}

		/// <summary>
		/// Lists the table values under the value's current root; a missing root or an invalid
		/// reference leaves the list empty and disabled.
		/// </summary>
		private void updateValuesList() 
		{
			RootReference r = null;
			valuesListBox.Items.Clear();

			if(sourceValue != null &&
				sourceValue.RootValue != null)
				r = sourceValue.RootValue.RootReference;

			LocalizedPath[] lPaths = null;
			if(r != null) 
			{
				try 
				{
					lPaths = r.GetValuePaths(new TypeFilter(typeof(GaltaVan.DataSets.TableValue)), true, true);
				} 
				catch(GaltaVan.DataSets.RootReferenceInvalidException)
				{
					// lPaths stays null
				}
			}

			if(lPaths != null) 
			{
				valuesListBox.Enabled = true;

				string[] names = new string[lPaths.Length];
				for(int i = 0; i < names.Length; i++)
					names[i] = lPaths[i].Name;

				// With several paths the common dotted start is removed from the display names,
				// and a single path shows only its last key; only the display names change, each
				// stored Path is kept.
				if(names.Length > 1) 
				{
					StringUtilities.removeCommonDotStrStart(names);

					for(int i = 0; i < lPaths.Length; i++)
						lPaths[i] = new LocalizedPath(lPaths[i].Path, names[i]);
				} 
				else if(names.Length > 0) 
				{
					names[0] = ValuePathDiver.GetLastKey(names[0]);
					lPaths[0] = new LocalizedPath(lPaths[0].Path, names[0]);
				}

				// Preselects the entry whose path equals the value's Path, else the first entry;
				// when this changes the selection, the handler writes that path back into the
				// value and raises SourceValueChanged.
				int sIndex = 0;
				for(int i = 0; i < lPaths.Length; i++) 
				{
					if(lPaths[i].Path == sourceValue.Path)
						sIndex = i;

					valuesListBox.Items.Add(lPaths[i]);
				}

				valuesListBox.Enabled = valuesListBox.Items.Count > 0;
				if(valuesListBox.Items.Count > sIndex)
					valuesListBox.SelectedIndex = sIndex;
			} 
			else 
			{
				valuesListBox.Enabled = false;
				valuesListBox.Items.Clear();
			}
		}

		/// <summary>
		/// Mirrors the value's flags into the check boxes. Save-a-copy is disabled for the internal
		/// reference, for an internal snapshot and when no referenced value exists; automatic
		/// update is disabled for the first and last of these.
		/// </summary>
		private void updateCheckboxes() 
		{
			if(sourceValue == null)
				return;

			// The flag makes updateCheckBox_click ignore changes made here;
			// saveInternallyCheckBox_checkStateChanged does not test it, so assigning Checked
			// below also copies the value's flag into currentSaveInternally.
			updatingCheckboxes = true;
			saveInternallyCheckBox.Checked = sourceValue.SaveInternally;
			updateCheckBox.Checked = sourceValue.UpdateAutomatically;

			bool internalReferenceSelected = (sourceValue.GetRootReference(false) == internalReference);

			bool hasValue = (sourceValue.GetReferencedValue(false) != null);
			bool enabled = !sourceValue.IsUsingInternalValue && !internalReferenceSelected && hasValue;
			this.saveInternallyCheckBox.Enabled = enabled;
			this.updateCheckBox.Enabled = !internalReferenceSelected && hasValue;
			updatingCheckboxes = false;
		}

		public void setSourceValue(GaltaVan.DataSets.ExternalValue sourceValue) 
		{
			this.sourceValue = sourceValue;

			if(sourceValue == null) 
			{
				sourceListBox.Items.Clear();
				valuesListBox.Items.Clear();
				updateCheckBox.Checked = false;
				saveInternallyCheckBox.Checked = false;
				browseButton.Enabled = false;
				UIUtil.setEnabledRecursive(dataGroup, false);
			} 
			else 
			{
				browseButton.Enabled = true;
				UIUtil.setEnabledRecursive(dataGroup, true);
				// Seeds the remembered choices from the value, so switching to an ordinary
				// reference restores these flags until the user changes a check box.
				currentSaveInternally = sourceValue.SaveInternally;
				currentUpdateAutomatically = sourceValue.UpdateAutomatically;

				updateSourceListBox();
			}
		}

		public GaltaVan.DataSets.ExternalValue getSourceValue() 
		{
			return sourceValue;
		}

		public void setInternalReference(RootReference rootReference) 
		{
			this.internalReference = rootReference;
		}

		private bool updatingCheckboxes;
		private bool currentSaveInternally;
		private bool currentUpdateAutomatically;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) 
		{
			if( disposing ) 
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Applies the chosen entry to the value. A snapshot entry restores the clone taken when
		/// the list was built and forces save-a-copy on; the internal reference forces both flags
		/// on; any other reference gets the remembered choices.
		/// </summary>
		private void sourceListBox_selectedIndexChanged(object source, EventArgs e)
		{
			if(sourceValue == null)
				return;

			object selectedObject = sourceListBox.SelectedItem;

			if(selectedObject is InternalReferenceEntry) 
			{
				InternalReferenceEntry derEntry = (InternalReferenceEntry)selectedObject;
				sourceValue.Set(derEntry.externalValue);
				sourceValue.SaveInternally = true;
				sourceValue.UpdateAutomatically = currentUpdateAutomatically;
			}
			else if(selectedObject is RootReferenceEntry)
			{
				RootReferenceEntry rreEntry = (RootReferenceEntry)selectedObject;
				sourceValue.SetRootReference(rreEntry.root);

				if(rreEntry.root == internalReference) 
				{
					sourceValue.SaveInternally = true;
					sourceValue.UpdateAutomatically = true;
				}
				else 
				{
					sourceValue.SaveInternally = currentSaveInternally;
					sourceValue.UpdateAutomatically = currentUpdateAutomatically;
				}
			}

			updateValuesList();
			updateCheckboxes();
		}

		private void valuesListBox_selectedIndexChanged(object source, EventArgs e)
		{
			if(sourceValue == null)
				return;

			object selectedObject = valuesListBox.SelectedItem;
			if(selectedObject != null)
				sourceValue.Path = ((LocalizedPath)selectedObject).Path;
			else
				sourceValue.Path = null;

			OnSourceValueChanged(System.EventArgs.Empty);
		}

		/// <summary>
		/// Combo box item for a root reference; ToString shows the internal label when flagged,
		/// otherwise the root's name, or "&lt;Invalid&gt;" when reading the name throws.
		/// </summary>
		private sealed class RootReferenceEntry 
		{
			public RootReferenceEntry(RootReference root) 
			{
				this.root = root;
			}

			public RootReferenceEntry(RootReference root, bool internalReference)
			{
				this.root = root;
				this.internalReference = internalReference;
			}

			public override string ToString() 
			{
				if(internalReference)
					return LabAssistantResources.GetDefaultString("re_internal");
				
				try 
				{
					return root.Name;
				} 
				catch(GaltaVan.DataSets.RootReferenceInvalidException)
				{
					return "<Invalid>";
				}
			}

			internal RootReference root;

			internal bool internalReference;
		}

		private sealed class InternalReferenceEntry 
		{
			public InternalReferenceEntry(GaltaVan.DataSets.ExternalValue externalValue) 
			{
				// Stores a clone rather than the value itself, so selecting this entry later sets
				// the value from the state it had when the list was built.
				this.externalValue = (GaltaVan.DataSets.ExternalValue)externalValue.Clone();
				if(externalValue.RootValue != null)
					text = string.Format(LabAssistantResources.GetDefaultString("re_internalName"), externalValue.RootValue.RootName);
				else
					text = LabAssistantResources.GetDefaultString("re_internal");
			}

			public override string ToString() 
			{
				return text;
			}

			internal GaltaVan.DataSets.ExternalValue externalValue;

			internal string text;
		}

		/// <summary>
		/// Lets the user open a results or report document; only a data-set document is used, its
		/// root becomes the value's root, and the lists are rebuilt.
		/// </summary>
		private void browseButton_click(object source, EventArgs e)
		{
			if(sourceValue == null)
				return;

			System.Windows.Forms.IWin32Window owner = TopLevelControl;
			Type[] types = new Type[2];
			types[0] = typeof(ResultsDocument);
			types[1] = typeof(GaltaVan.LabAssistant.Report.ReportDocument);
			IDocument d = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(owner, types, "ReportDataBrowser");
			if(d is DataSetDocument) 
			{
				RootReference r = DocumentRootReference.GetRootReference((DataSetDocument)d, false);
				sourceValue.SetRootReference(r);
				updateSourceListBox();
			}
		}

		private void saveInternallyCheckBox_checkStateChanged(object source, EventArgs e)
		{
			if(sourceValue == null)
				return;

			bool checkValue = saveInternallyCheckBox.Checked;
			// Remembered even when it matches the value, so later switches to ordinary references
			// restore this choice.
			currentSaveInternally = checkValue;

			if(checkValue != sourceValue.SaveInternally)
				sourceValue.SaveInternally = checkValue;
		}

		private void updateCheckBox_click(object source, EventArgs e)
		{
			if(sourceValue == null || updatingCheckboxes)
				return;

			bool checkValue = updateCheckBox.Checked;
			currentUpdateAutomatically = checkValue;

			// Acts only on a real change: stores the flag, refreshes the referenced value, then
			// rebuilds the lists, which also re-reads the check boxes.
			if(checkValue != sourceValue.UpdateAutomatically) 
			{
				sourceValue.UpdateAutomatically = checkValue;
				sourceValue.UpdateReferencedValue(true);
				updateSourceListBox();
			}
		}

		private void updateNowButton_click(object source, EventArgs e)
		{
			if(sourceValue == null)
				return;

			// Refreshes the referenced value whatever the check boxes say, then rebuilds the lists
			// from its new state.
			sourceValue.UpdateReferencedValue(true);
			updateSourceListBox();
		}

        #region Component Designer generated code
		/// <summary>
		/// Designer-generated layout and event wiring; the save-a-copy box starts checked until
		/// updateCheckboxes sets it from the value.
		/// </summary>
		private void InitializeComponent() 
        {
            this.dataGroup = new System.Windows.Forms.GroupBox();
            this.updateNowButton = new System.Windows.Forms.Button();
            this.valuesListBox = new System.Windows.Forms.ComboBox();
            this.label47 = new System.Windows.Forms.Label();
            this.saveInternallyCheckBox = new System.Windows.Forms.CheckBox();
            this.updateCheckBox = new System.Windows.Forms.CheckBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.sourceListBox = new System.Windows.Forms.ComboBox();
            this.label48 = new System.Windows.Forms.Label();
            this.preDefinedComboBox = new System.Windows.Forms.ComboBox();
            this.label29 = new System.Windows.Forms.Label();
            this.dataGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGroup
            // 
            this.dataGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.updateNowButton,
            this.valuesListBox,
            this.label47,
            this.saveInternallyCheckBox,
            this.updateCheckBox});
            this.dataGroup.Location = new System.Drawing.Point(6, 12);
            this.dataGroup.Name = "dataGroup";
            this.dataGroup.Size = new System.Drawing.Size(488, 106);
            this.dataGroup.TabIndex = 1;
            this.dataGroup.TabStop = false;
            this.dataGroup.Text = "Get data from";
            // 
            // updateNowButton
            // 
            this.updateNowButton.Location = new System.Drawing.Point(278, 71);
            this.updateNowButton.Name = "updateNowButton";
            this.updateNowButton.TabIndex = 4;
            this.updateNowButton.Text = "Update now";
            this.updateNowButton.Click += new System.EventHandler(this.updateNowButton_click);
            // 
            // valuesListBox
            // 
            this.valuesListBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.valuesListBox.Location = new System.Drawing.Point(94, 28);
            this.valuesListBox.Name = "valuesListBox";
            this.valuesListBox.Size = new System.Drawing.Size(326, 21);
            this.valuesListBox.TabIndex = 1;
            this.valuesListBox.SelectedIndexChanged += new System.EventHandler(this.valuesListBox_selectedIndexChanged);
            // 
            // label47
            // 
            this.label47.Location = new System.Drawing.Point(10, 32);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(74, 16);
            this.label47.TabIndex = 0;
            this.label47.Text = "Data series:";
            // 
            // saveInternallyCheckBox
            // 
            this.saveInternallyCheckBox.Checked = true;
            this.saveInternallyCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.saveInternallyCheckBox.Location = new System.Drawing.Point(112, 52);
            this.saveInternallyCheckBox.Name = "saveInternallyCheckBox";
            this.saveInternallyCheckBox.Size = new System.Drawing.Size(162, 23);
            this.saveInternallyCheckBox.TabIndex = 2;
            this.saveInternallyCheckBox.Text = "Save a copy in report";
            this.saveInternallyCheckBox.CheckStateChanged += new System.EventHandler(this.saveInternallyCheckBox_checkStateChanged);
            // 
            // updateCheckBox
            // 
            this.updateCheckBox.Location = new System.Drawing.Point(130, 72);
            this.updateCheckBox.Name = "updateCheckBox";
            this.updateCheckBox.Size = new System.Drawing.Size(134, 23);
            this.updateCheckBox.TabIndex = 3;
            this.updateCheckBox.Text = "Update automatically";
            this.updateCheckBox.Click += new System.EventHandler(this.updateCheckBox_click);
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(432, 10);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(56, 22);
            this.browseButton.TabIndex = 2;
            this.browseButton.Text = "Browse...";
            this.browseButton.Click += new System.EventHandler(this.browseButton_click);
            // 
            // sourceListBox
            // 
            this.sourceListBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sourceListBox.Location = new System.Drawing.Point(100, 10);
            this.sourceListBox.Name = "sourceListBox";
            this.sourceListBox.Size = new System.Drawing.Size(326, 21);
            this.sourceListBox.TabIndex = 3;
            this.sourceListBox.SelectedIndexChanged += new System.EventHandler(this.sourceListBox_selectedIndexChanged);
            // 
            // label48
            // 
            this.label48.Location = new System.Drawing.Point(16, 140);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(106, 16);
            this.label48.TabIndex = 4;
            this.label48.Text = "Use predefined plot:";
            // 
            // preDefinedComboBox
            // 
            this.preDefinedComboBox.Location = new System.Drawing.Point(126, 136);
            this.preDefinedComboBox.Name = "preDefinedComboBox";
            this.preDefinedComboBox.Size = new System.Drawing.Size(300, 21);
            this.preDefinedComboBox.TabIndex = 0;
            this.preDefinedComboBox.Text = "(none)";
            // 
            // label29
            // 
            this.label29.Location = new System.Drawing.Point(128, 166);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(308, 30);
            this.label29.TabIndex = 5;
            this.label29.Text = "NOTE! Choosing a predefined plot will change the settings for this plot";
            // 
            // DataPropertiesControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
        this.label29,
        this.preDefinedComboBox,
        this.label48,
        this.sourceListBox,
        this.browseButton,
        this.dataGroup});
            this.Name = "DataPropertiesControl";
            this.Size = new System.Drawing.Size(504, 214);
            this.dataGroup.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
	}
}
