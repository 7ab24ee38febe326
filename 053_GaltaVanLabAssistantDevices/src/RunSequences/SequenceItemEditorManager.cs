/*
 * Picks an editor control for run-sequence item settings. Registered factories are asked in
 * registration order, and the first non-null control wins. If none answers and exactly one item
 * has DataSetSequenceItemSettings, a DataSetSettingsEditor lays out that item's data set. The
 * factory list is static and shared by every caller. On validation, the fallback editor re-checks
 * the item and flags or clears errors on its layout controls through the provider's ErrorProvider.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	public static class SequenceItemEditorManager
	{
		static List<ISequenceItemEditorFactory> s_factories = new List<ISequenceItemEditorFactory>();

		public static Control CreateItemSettingsEditor(IRunSequenceItem[] items,
			IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider,
			bool readOnly)
		{
			// An earlier-registered factory that accepts the items hides every later one.
			foreach(ISequenceItemEditorFactory f in s_factories)
			{
				Control ctrl = f.CreateItemSettingsEditor(items, validationStateProvider, operandsProvider, readOnly);
				if (ctrl != null)
					return ctrl;
			}

			// DataSet edit is a fallback, which handles a single IRunSequenceItem that uses DataSetSequenceItemSettings.
			if (items.Length == 1)
			{
				// The as-cast gives null for any other settings type, and that case falls through
				// to return null.
				DataSetSequenceItemSettings settings = items[0].Settings as DataSetSequenceItemSettings;
				if (settings != null)
					return new DataSetSettingsEditor(items[0], readOnly) { OperandsProvider = operandsProvider, ValidationStateProvider = validationStateProvider };
			}

			// Empty or multi-item arrays that no factory accepts end here with null.
			return null;
		}

		public static void RegisterSettingsEditorFactory(ISequenceItemEditorFactory factory)
		{
			if (factory == null)
				throw new ArgumentNullException("factory");

			// Registering the same factory twice leaves a single entry, because Contains uses
			// default equality.
			if (!s_factories.Contains(factory))
				s_factories.Add(factory);
		}

		#region DataSetSettingsEditor

		class DataSetSettingsEditor : DevExpress.XtraEditors.GroupControl
		{
			IRunSequenceItem m_item;
			DataSetSequenceItemSettings m_settings;

			DataSetLayout m_layout;

			IValidationStateProvider m_validationStateProvider;
			ISequenceOperandsProvider m_operandsProvider;			

			internal DataSetSettingsEditor(IRunSequenceItem item, bool readOnly)
			{
				m_item = item;
				m_settings = (DataSetSequenceItemSettings)item.Settings;

				Padding = new Padding(0, 40, 0, 0);
				Text = "Settings";

				m_layout = new DataSetLayout(m_settings.SettingsData, this);
				m_layout.ValueTransfer = ValueTransfer.TransferToNone;
				m_layout.UseKeysForNames = true;
				m_layout.LayoutAction = LayoutAction.LayoutFull;
				m_layout.IsReadonly = readOnly;

				// The layout starts when the editor is constructed, not when it is first shown.
				m_layout.Start();	
			}

			public IValidationStateProvider ValidationStateProvider
			{
				get { return m_validationStateProvider; }
				set { m_validationStateProvider = value; }
			}

			public ISequenceOperandsProvider OperandsProvider
			{
				get { return m_operandsProvider; }
				set { m_operandsProvider = value; }
			}

			protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
			{
				base.OnValidating(e);

				try
				{
					if (!e.Cancel)
					{
						// Validate the settings
						ValidationErrors validationErrors = m_item.ValidateSettings(m_operandsProvider);

						ValidationErrors definitionErrors;
						// Without a provider the error set is empty, so the loop below never runs
						// and never touches an ErrorProvider.
						if (m_validationStateProvider != null)
							definitionErrors = m_validationStateProvider.CurrentErrors.GetValidationErrors(m_settings.InstanceId);
						else
							definitionErrors = new ValidationErrors();

						foreach (KeyValuePair<object, string> error in definitionErrors.GetErrors())
						{
							// A stored error is kept only while fresh validation still reports its
							// key. Its control is then flagged, and setting e.Cancel keeps focus
							// in the editor.
							if (validationErrors.HasError(error.Key))
							{
								if (error.Key is string key)
								{
									Control control = m_layout.GetControl(key);
									if (control != null)
										m_validationStateProvider.ErrorProvider.SetError(control, error.Value);
								}
								e.Cancel = true;
							}
							else
							{
								// Any stored error that validation no longer reports is cleared
								// from its control and removed from the stored set.
								if (error.Key is string key)
								{
									Control control = m_layout.GetControl(key);
									if (control != null)
										m_validationStateProvider.ErrorProvider.SetError(control, null);
								}
								definitionErrors.RemoveError(error.Key);
							}
						}
					}
				}
				catch (Exception x)
				{
					// Communication failures are swallowed, leaving e.Cancel as it stood, and
					// every other exception is rethrown.
					if (!GaltaVan.Util.ExceptionManager.IsCommunicationException(x))
					{
						throw;
					}
				}
			}
		}

		#endregion
	}
}
