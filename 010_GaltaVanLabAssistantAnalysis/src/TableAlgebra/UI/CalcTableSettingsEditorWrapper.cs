/*
 * Hosts the settings editor for a calculated table with Apply and Cancel buttons, plus an optional
 * name bound to the table's entry in a parent data set. The constructor first looks for that
 * parent entry and creates NameProperty only if it finds one, then builds the inner
 * CalculatedTablePropertiesControl, whose Modified and Valid values drive the button states.
 * Cancel throws away edits by replacing the inner control with a new one, while Apply validates
 * and then commits. When focus leaves with unapplied changes, OnValidating asks whether to apply,
 * discard or stay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	public partial class CalcTableSettingsEditorWrapper : UserControl, GaltaVan.UI.IDisplayStateListener
	{
		private readonly TableValue m_table;
		private readonly ColumnInfoEditFlags m_propertiesEditMask;
		private readonly ParentPath m_parentPath;
		private readonly NameProperty m_nameProperty;

		/// <summary>
		/// Taken after InitializeComponent so the Apply button can go back to this color after
		/// being shown in red.
		/// </summary>
		private Color m_defaultForeColor;

		private CalculatedTablePropertiesControl m_propertiesControl;

		public CalcTableSettingsEditorWrapper (TableValue table, ColumnInfoEditFlags propertiesEditMask)
		{
			m_table = table;
			m_propertiesEditMask = propertiesEditMask;
					
			// Has to be set before NameProperty is built, since NameProperty reads m_parentPath
			// from its owner.
			m_parentPath = PickTableParentPath (table);
			
			if (m_parentPath != null)
			{
				m_nameProperty = new NameProperty (this);
			}

			InitializeComponent();

			m_defaultForeColor = buttonApply.ForeColor;

			CreatePropertiesControl ();
		}
		
		/// <summary>
		/// Lists each key, in each data-set parent, that holds this value (compared with ==) and
		/// has a non-null localized name; a value stored under two keys of one parent gives two
		/// paths.
		/// </summary>
		private static ParentPath[] GetParentPaths (Value value)
		{
			Value[] parents = value.Parents;
			List<ParentPath> results = new List<ParentPath> ();
			foreach (Value parentValue in parents)
			{
				DataSet parent = parentValue as DataSet;
				if (parent == null) continue;
				
				foreach (string key in parent.getKeys ())
				{
					if (parent.getValue (key) == value)
					{
						string name = parent.getLocalizedName (key);
						if (name != null)
						{
							results.Add (new ParentPath (parent, key));
						}
					}
				}
			}
			return results.ToArray ();
		}
		
		/// <summary>
		/// Picks a suitable path from a table to its parent, preferring a parent
		/// that is held as a data series.
		/// </summary>
		private static ParentPath PickTableParentPath (TableValue table)
		{
			ParentPath[] tableParentPaths = GetParentPaths (table);

			List<ParentPath> candidatesAlt = new List<ParentPath> ();

			// search for an existing data series
			foreach (ParentPath path in tableParentPaths)
			{
				// A path is a candidate when its parent data set is itself stored under the key
				// "dataSeries" in some other data set.
				foreach (ParentPath parentPath in GetParentPaths (path.Parent))
				{
					if (parentPath.Key == "dataSeries")
					{
						candidatesAlt.Add (path);
						break;
					}
				}
			}

			// If exactly one candidate exists it wins; otherwise a table with exactly one path
			// uses it. For example, a table held by two data sets where only one sits under
			// "dataSeries" gets that one, but two such candidates with two paths gives null, and
			// then no name is edited.
			if (candidatesAlt.Count == 1)
			{
				return candidatesAlt[0];
			}
			if (tableParentPaths.Length == 1)
			{
				return tableParentPaths[0];
			}
			return null;
		}

		#region Dispose

		protected override void Dispose (bool disposing)
		{
			if (disposing)
			{
				// Detaches the handler it placed on the parent data set's ValueChanged.
				if (m_nameProperty != null)
				{
					m_nameProperty.Dispose ();
				}

				if (components != null) components.Dispose ();
			}
			base.Dispose (disposing);
		}

		#endregion

		private void buttonCancel_Click (object sender, EventArgs e)
		{
			DoCancel ();
		}

		private bool DoApply ()
		{			
			// A non-null result means invalid input; the errors are shown, nothing is applied, and
			// false tells OnValidating to keep focus here.
			ValidationErrors errors = m_propertiesControl.ValidateProperties ();
			if (errors != null)
			{
				// not valid
				TableCalcValidationErrorsPrompt.PromptErrors (this, errors);
				return false;
			}
			
			m_propertiesControl.ApplyProperties ();

			return true;
		}

		private void UpdateButtons ()
		{
			// Apply stays enabled while the input is invalid but is shown in dark red; clicking it
			// then lists the errors through DoApply.
			if (m_propertiesControl.Modified.Value)
			{
				buttonCancel.Enabled = true;
				buttonApply.Enabled = true;
				if (m_propertiesControl.Valid.Value)
				{
					buttonApply.ForeColor = m_defaultForeColor;
				}
				else
				{
					buttonApply.ForeColor = Color.DarkRed;
				}
			}
			else
			{
				buttonCancel.Enabled = false;
				buttonApply.Enabled = false;
			}
		}

		private void CreatePropertiesControl ()
		{
			panelProperties.Controls.Clear ();
			// Handlers are removed before disposal so the old control can no longer call
			// UpdateButtons.
			if (m_propertiesControl != null)
			{
				m_propertiesControl.Modified.ValueChanged -= propertiesControl_Modified_ValueChanged;
				m_propertiesControl.Valid.ValueChanged -= propertiesControl_Valid_ValueChanged;
				m_propertiesControl.Dispose ();
			}

			// m_nameProperty is null when no parent path was found.
			m_propertiesControl = new CalculatedTablePropertiesControl (
				m_table, m_nameProperty, m_propertiesEditMask, true);

			panelProperties.Controls.Add (m_propertiesControl);
			m_propertiesControl.Dock = DockStyle.Fill;
			
			m_propertiesControl.Modified.ValueChanged += propertiesControl_Modified_ValueChanged;
			m_propertiesControl.Valid.ValueChanged += propertiesControl_Valid_ValueChanged;

			UpdateButtons ();
		}

		private void DoCancel ()
		{
			// Replaces the inner control with a new one built from the same table, dropping the
			// old control along with its unapplied edits.
			CreatePropertiesControl ();
		}

		private class NameProperty : ReadWriteProperty<string>, IDisposable
		{
			private readonly CalcTableSettingsEditorWrapper m_owner;
			private string m_cachedValue;

			internal NameProperty (CalcTableSettingsEditorWrapper owner)
			{
				m_owner = owner;
				if (m_owner.m_parentPath != null)
				{
					m_owner.m_parentPath.Parent.ValueChanged.AddMainThread (parent_ValueChanged);
				}
				// Reading Value fills m_cachedValue, so the first parent change is compared with
				// the name as it was at construction.
				string val = Value;
			}

			public override string Value
			{
				get
				{
					string val = null;
					ParentPath p = m_owner.m_parentPath;
					if (p != null)
					{
						val = p.Parent.getLocalizedName (p.Key);
					}
					// Every read refreshes the cache, including the one made when ValueChanged is
					// raised.
					m_cachedValue = val;
					return val;
				}
				set
				{
					ParentPath p = m_owner.m_parentPath;
					if (p == null)
					{
						return;
					}
					// The setter raises no event itself; listeners hear about the new name through
					// the parent's ValueChanged handler below.
					p.Parent.setLocalizedName (p.Key, value);
				}
			}

			public override event EventHandler<EventArgs<string>> ValueChanged;

			private void NotifyValueChanged ()
			{
				var valueChanged = ValueChanged;
				if (valueChanged != null)
					valueChanged (this, new EventArgs<string> (Value));
			}

			private void parent_ValueChanged (object sender, ValueChangedEventArgs e)
			{
				// The parent data set reports changes with the value that changed; any value other
				// than the parent itself is ignored here.
				if (e.Value != m_owner.m_parentPath.Parent)
				{
					return;
				}

				string newValue = m_owner.m_parentPath.Parent.getLocalizedName (m_owner.m_parentPath.Key);
				// Raises ValueChanged only when the name differs from the last one read, so other
				// changes to the parent stay silent.
				if (newValue != m_cachedValue)
				{
					NotifyValueChanged ();
				}
			}

			#region IDisposable Members

			public void Dispose ()
			{
				if (m_owner.m_parentPath != null)
				{
					m_owner.m_parentPath.Parent.ValueChanged.Remove (parent_ValueChanged);
				}
			}

			#endregion
		}

		private class ParentPath
		{
			internal readonly DataSet Parent;
			internal readonly string Key;

			internal ParentPath (DataSet parent, string key)
			{
				Parent = parent;
				Key = key;
			}
		}

		private void propertiesControl_Valid_ValueChanged (object sender, EventArgs<bool> e)
		{
			UpdateButtons ();
		}

		private void propertiesControl_Modified_ValueChanged (object sender, EventArgs<bool> e)
		{
			UpdateButtons ();
		}

		private void buttonApply_Click (object sender, EventArgs e)
		{
			DoApply ();
		}

		#region IDisplayStateListener Members

		public void OnShow ()
		{
		}

		public void OnHide ()
		{
		}

		#endregion

		protected override void OnValidating (CancelEventArgs e)
		{
			base.OnValidating (e);

			// Only unapplied changes cause a prompt; otherwise focus leaves freely.
			if (m_propertiesControl.Modified.Value)
			{
				ValidationErrors data = m_propertiesControl.ValidateProperties ();
				if (data != null)
				{
					// True from the prompt discards the edits and lets focus leave; false cancels
					// validation, so focus stays.
					if (TableCalcValidationErrorsPrompt.PromptErrorsDiscard (this, data))
					{
						DoCancel ();
					}
					else
					{
						e.Cancel = true;
					}
				}
				else
				{
					DialogResult result = System.Windows.Forms.MessageBox.Show (
						TopLevelControl,
						"You have made changes to the table settings. Do you want to apply the changes before leaving?",
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.YesNoCancel,
						MessageBoxIcon.Exclamation);
					// Yes applies and keeps focus here if applying fails, No discards the edits,
					// and Cancel keeps focus without changing anything.
					switch (result)
					{
						case DialogResult.Yes:
							if (!DoApply ())
							{
								e.Cancel = true;
							}
							break;
						case DialogResult.No:
							DoCancel ();
							break;
						case DialogResult.Cancel:
							e.Cancel = true;
							break;
					}
				}
			}
		}
	}
}
