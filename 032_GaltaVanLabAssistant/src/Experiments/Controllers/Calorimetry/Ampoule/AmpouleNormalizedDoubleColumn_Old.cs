/*
 * Provides a table column whose values are a source column's values divided by a normalizing
 * quantity. That quantity is a float value in the sample info, found by a stored path, or
 * otherwise a custom divide value. The normalizing data set lives in the column's subclass data.
 * Each constructor first converts an older form, which kept the divisor object itself, into a path
 * through TranslateDivideValue. UpdateDivideValue resolves the divisor, recomputes the column unit
 * and a cached scale factor, and re-registers the write-block values, so later changes to the
 * divisor, its active flag or the normalizing data call it again through writeBlockedValueChanged.
 * The indexer multiplies each source value by that scale.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule {
	public class AmpouleNormalizedDoubleColumn_Old : TableSourceFunctionalColumn  {
		/// <summary>
		/// Sample info taken from the normalizing data; normValuePath is looked up inside this set.
		/// </summary>
		DataSet sampleInfo;

		/// <summary>
		/// Currently chosen divisor; ValidateDivideValue replaces it on every update.
		/// </summary>
		ReadOnlyFloatValue divideValue;
		readonly StringValue normValuePathVal;
		readonly FloatValue customDivideValue;
		
		/// <summary>
		/// Reciprocal of the divisor, cached so each cell needs one multiplication; NaN when the
		/// divisor has no valid value.
		/// </summary>
		double scale;
		/// <summary>
		/// Last unit symbol applied, so SetColumnUnit runs only when the symbol actually changes.
		/// </summary>
		string columnUnitStr;

		public AmpouleNormalizedDoubleColumn_Old(TableValue source, string srcColumnName,
			DataSet normalizeData)
			: base(source, srcColumnName) {

			DataSet subclassData = this.getSubclassData();
			subclassData.addValue(normalizeData, "normalizeData");

			sampleInfo = normalizeData.getDataSet("sampleInfo");

            // Normalizing data without normValuePath is converted once here. The result, even when
            // null, is written back, so later loads skip the conversion.
            if (!normalizeData.exists("normValuePath")) {
                string norm = TranslateDivideValue(normalizeData);
                normalizeData.setString("normValuePath", norm);
            }

            normValuePathVal = (StringValue)normalizeData.getValue("normValuePath");
			customDivideValue = (FloatValue)normalizeData.getValue("customDivideValue");
            divideValue = customDivideValue;
            // Until UpdateDivideValue runs, the custom value is both the divisor and the only
            // write-block value.
            addWriteBlockValue(customDivideValue);
		}

        public AmpouleNormalizedDoubleColumn_Old(DataSet ds)
            : base(ds) {

            DataSet normalizeData = this.getSubclassData().getDataSet("normalizeData");
            sampleInfo = normalizeData.getDataSet("sampleInfo");

            if (!normalizeData.exists("normValuePath")) {
                string norm = TranslateDivideValue(normalizeData);
                normalizeData.setString("normValuePath", norm);
            }

            normValuePathVal = (StringValue)normalizeData.getValue("normValuePath");
            customDivideValue = (FloatValue)normalizeData.getValue("customDivideValue");
            divideValue = customDivideValue;
            addWriteBlockValue(customDivideValue);
        }
        protected AmpouleNormalizedDoubleColumn_Old(AmpouleNormalizedDoubleColumn_Old src)
			: base(src) {

			DataSet normalizeData = this.getSubclassData().getDataSet("normalizeData");
			sampleInfo = normalizeData.getDataSet("sampleInfo");

            if (!normalizeData.exists("normValuePath")) {
                string norm = TranslateDivideValue(normalizeData);
                normalizeData.setString("normValuePath", norm);
            }

		    normValuePathVal = (StringValue)normalizeData.getValue("normValuePath");
			customDivideValue = (FloatValue)normalizeData.getValue("customDivideValue");
            divideValue = customDivideValue;
            addWriteBlockValue(customDivideValue);
		}

        private string TranslateDivideValue(DataSet normalizeData) {
            DataSet sampleInfo = normalizeData.getDataSet("sampleInfo");
            if (!normalizeData.exists("divideValue")) return null;
            ReadOnlyFloatValue divideValue = (ReadOnlyFloatValue) normalizeData.getValue("divideValue");
            FloatValue customDivideValue = (FloatValue)normalizeData.getValue("customDivideValue");
            // Values are compared by reference, so the stored divisor matches only the very value
            // objects held in the sample info, not equal numbers.
            if (divideValue == customDivideValue) {
                normalizeData.removeValue("divideValue");
                return null;
            }
            // The sample's own active mass key is tried first, then each component's in order. A
            // match on component 2 yields the path "components[2]." followed by that component's
            // active key.
            string activeKey = InfoCollectionManager.getActiveValueKey(sampleInfo, "mass");
            if (activeKey != null && sampleInfo.getValue(activeKey) == divideValue) {
                normalizeData.removeValue("divideValue");
                return activeKey;
            }
            VectorValue weightVector = (VectorValue) sampleInfo.getValue("components");
            for (int i = 0; i < weightVector.Count; i++) {
                DataSet comp = (DataSet)weightVector[i];
                activeKey = InfoCollectionManager.getActiveValueKey(comp, "mass");
                if (activeKey != null && comp.getValue(activeKey) == divideValue) {
                    normalizeData.removeValue("divideValue");
                    string prefix = "components[" + i + "].";
                    string key = prefix + activeKey;
                    return key;
                }
            }
            // With no match, divideValue stays in the data and null is returned, so the column
            // uses the custom divide value.
            return null;
        }

        /// <summary>
        /// Builds normalizing data in the shape the constructors read: the sample info, the divisor
        /// path, and a custom divide value with no number.
        /// </summary>
        public static DataSet createNormalizeData(DataSet sampleInfo, string normValuePath) {
			DataSet normalizeData = new DataSet();
			normalizeData.addValue(sampleInfo, "sampleInfo");
			normalizeData.setString("normValuePath", normValuePath);
			normalizeData.setFloat("customDivideValue", null);
			return normalizeData;
		}

		public DataSet getNormalizeData() {
			try {
				return this.getSubclassData().getDataSet("normalizeData");
			} catch (DataSetException ex) {
				// If Unexpected.exception returns, the caller gets null.
				Unexpected.exception(ex);
			}
			return null;
		}

        //If the normalize value has disappeared returns the customDivideValue 
        // the normValuePath and divideValue is updated accordingly
        //The way the normalize value can disappear is if it is removed from the sampleInfo or 
        // if the sample is discarded
        private ReadOnlyFloatValue ValidateDivideValue() {
            DataSet normalizeData = getSubclassData().getDataSet("normalizeData");

            string normValuePath = normValuePathVal.Get();
			
            // A null path, or a path that no longer resolves to a float value, falls back to the
            // custom divide value.
            if (normValuePath == null) {
                    divideValue = customDivideValue;
            } else {
                    divideValue = sampleInfo.getValueWeak(normValuePath) as ReadOnlyFloatValue;
            }

            if (this.divideValue == null) {
                divideValue = customDivideValue;
            }
            // The write-block set is rebuilt on each call because the divisor may have changed.
            // The normalizing data, the divisor and the divisor's "active" info value are
            // registered, so a change to any of them triggers another update.
            removeAllWriteBlockValues();
            addWriteBlockValue(normalizeData);
            addWriteBlockValue(divideValue);
            DataSet divideInfoSet = divideValue.getInfo();
            if (divideInfoSet != null) {
                Value active = divideInfoSet.getValueWeak("active");
                if (active != null) addWriteBlockValue(active);
            }
            return divideValue;
        }

        private void UpdateDivideValue() {
            ReadOnlyFloatValue dividev = null;
            try {
                dividev = ValidateDivideValue();

                string newColumnUnitSymbol = null;
                if (dividev != null) {
                    // The column unit is the source unit divided by the divisor unit. Without a
                    // divisor unit the source unit is kept; without a source unit the symbol
                    // becomes null.
                    Unit devUnit = Unit.Create(dividev.Unit);
                    Unit srcUnit = Unit.Create(this.getSource().getColumnUnit(this.getSourceColumnName()));
                    if (srcUnit != null) {
                        Unit newColUnit = null;
                        if (devUnit != null) {
                            newColUnit = Unit.DivideUnits(srcUnit, devUnit, UnitTransform.StripNonPositivePowerOffsetUnits);
                        } else {
                            newColUnit = srcUnit;
                        }
                        if (newColUnit != null) {
                            newColumnUnitSymbol = newColUnit.GetSymbolString(true);
                        }
                    }
                }

                if (!StringUtilities.Equals(newColumnUnitSymbol, columnUnitStr)) {
                        string name = this.ColumnName;
					SetColumnUnit(newColumnUnitSymbol);
					columnUnitStr = newColumnUnitSymbol;
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
            // This runs even after a caught DataSetException. A divisor of 2.5 gives a scale of
            // 0.4, so a source value of 10 reads as 4. A missing or undefined divisor makes the
            // scale NaN, and then every cell is NaN.
            DoubleEx r = dividev != null ? dividev.Get() : DoubleEx.Undefined;
            if (!r.Valid) {
                this.scale = double.NaN;
			} else {
                this.scale = 1 / r.Value;
			}
		}

		protected override void OnAddedToTable(TableValue table, string columnName) {
			base.OnAddedToTable(table, columnName);
			UpdateDivideValue();
		}

		protected override double this[int index] {
			get {
				// Uses the scale from the last UpdateDivideValue instead of reading the divisor
				// for each cell.
				return getSourceVector()[index] * scale;
			}
		}

		/// <summary>
		/// Fires for any registered write-block value, so editing the sample mass, its active flag
		/// or the custom value recomputes the divisor, unit and scale.
		/// </summary>
		protected override void writeBlockedValueChanged(Value value, ValueChange change) {
			UpdateDivideValue();
		}
		protected override void onInitialValue(Value value) {
			base.onInitialValue(value);
			UpdateDivideValue();
		}
		protected override void update() {
			base.update();
			UpdateDivideValue();
		}

		/// <summary>
		/// The copy constructor reads its normalizing data from the copied subclass data. A
		/// DataSetException is reported and null is returned.
		/// </summary>
		protected override FunctionalColumn cloneMe() {
			try {
				return new AmpouleNormalizedDoubleColumn_Old(this);
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
				return null;
			}
		}

		private static bool isXColumn(TableValue table, string key) {
			DataType type = table.getColumnType(key);
			return type is TimeValue.TimeType;
		}

	}
}
