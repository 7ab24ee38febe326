/*
 * Gives a table one normalization settings editor when all of its AmpouleNormalizedDoubleColumn
 * function columns share the same normalize data set. It returns null when there are no such
 * columns, when the columns use different data sets, or after reporting a DataSetException. The
 * key enumerator is always disposed.
 */
using System;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule {
	public class NormalizedSettingsFactory : ITableSettingsFactory {
		public Control [] getSettingsEditors(TableValue table) {
			KeyEnumerator enumerator = table.enumerateKeys();
			try {
				DataSet commonData = null;

				while (enumerator.hasMoreKeys()) {
					string key = enumerator.nextKey();
					if (table.isFunctionColumn(key)) {
						FunctionalColumn column = table.getFunctionColumn(key);
						if (column is AmpouleNormalizedDoubleColumn) {
							AmpouleNormalizedDoubleColumn normalizedColumn = (AmpouleNormalizedDoubleColumn)column;
							DataSet normalizeData = normalizedColumn.getNormalizeData();

							// The comparison uses object identity, so two equal but separate data
							// sets still count as different and the method returns null.
							if (commonData == null) {
								commonData = normalizeData;
							}
							else if (!Object.ReferenceEquals(normalizeData, commonData)) {
								// We don't know how to handle these...
								return null;
							}
						}
					}
				}

				if (commonData != null) {
					NormalizedSettingsForm form = new NormalizedSettingsForm(commonData);
					return new Control [] { form };
				}
			}
			catch (DataSetException exception) {
				Unexpected.exception(exception);
			} finally {
				enumerator.Dispose();
			}
			return null;
		}
	
	}
}
