using System;
using System.Collections;
using System.Windows.Forms;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI.DataSets {
	/// <summary>Gives the settings editors of a table (TableSettingsForm shows them).</summary>
	public interface ITableSettingsFactory {
		/// <summary>The editors for the table's settings; null when the factory has none for it.</summary>
		Control[] getSettingsEditors(TableValue table);
	}

	/// <summary>The registered table settings factories (add-ons register theirs as they start).</summary>
	public static class TableSettingsManager {
		private static readonly ArrayList factoryTypes = new ArrayList();

		/// <summary>Registers a factory class (an ITableSettingsFactory with a public default constructor), once.</summary>
		public static void registerTableSettingsFactory(Type factoryType) {
			lock (factoryTypes) {
				if (!factoryTypes.Contains(factoryType)) {
					factoryTypes.Add(factoryType);
				}
			}
		}

		/// <summary>The editors that all registered factories give for the table.</summary>
		public static Control[] getSettingsEditors(TableValue table) {
			ArrayList editors = new ArrayList();
			lock (factoryTypes) {
				foreach (Type type in factoryTypes) {
					Control[] controls = ((ITableSettingsFactory)Activator.CreateInstance(type, true)).getSettingsEditors(table);
					if (controls != null) {
						editors.AddRange(controls);
					}
				}
			}
			return (Control[])editors.ToArray(typeof(Control));
		}
	}
}
