/*
 * Lets the user choose what the data is normalised by: the sample's active mass, a component's
 * active mass, or a custom value with its own unit. The choice is stored in the normalize data set
 * as "normValuePath", relative to "sampleInfo". A null or unresolvable path means the custom value
 * "customDivideValue". Start hooks the combo box and edit events, loads the custom value into the
 * edits, subscribes to the data set and fills the list; Stop undoes the hooks and the
 * subscription. Each data set change rebuilds the list and reselects the current choice, while a
 * user selection writes the new path under a write lock and enables the custom-value controls only
 * for the custom entry.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.Util.Event;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry {
    /// <summary>
    /// Nothing reacts until Start is called; Stop removes what Start attached to the controls
    /// passed in.
    /// </summary>
    public class NormalizeEditor {
        /// <summary>
        /// Structure holding elements of the normalize list
        /// </summary>
        private class NormalizeEntry {
            /// <summary>
            /// Path to this value, invalid when null.
            /// </summary>
            internal string fullPath;

            /// <summary>
            /// Normalize value
            /// </summary>
            internal Value value;
            
            /// <summary>
            /// Holds the component name if this is a component value
            /// </summary>
            internal StringValue nameValue;

            /// <summary>
            /// Type of the value, e.g. "Mass" when this is a value with components
            /// </summary>
            internal string quantity;

            /// <summary>
            /// Pattern to construct name with, used when nameValue is non-null
            /// </summary>
            internal string namePattern;

            /// <summary>
            /// Standardized name of this value, e.g. "Constant" for the custom constant
            /// </summary>
            internal string stdName;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="fullPath">Path to this value, null when not valid</param>
            /// <param name="value">Normalize value</param>
            /// <param name="nameValue">Holds the component name if this is a component value</param>
            /// <param name="quantity">Type of the value, e.g. "Mass" when this is a value with components</param>
            /// <param name="namePattern">Pattern to construct name with, used when nameValue is non-null</param>
            /// <param name="stdName">Standardized name of this value, e.g. "Constant" for the custom constant</param>
            internal NormalizeEntry(string fullPath,
                                    Value value,
                                    StringValue nameValue,
                                    string quantity,
                                    string namePattern,
                                    string stdName) {
                this.fullPath = fullPath;
                this.value = value;
                this.nameValue = nameValue;
                this.namePattern = namePattern;
                this.quantity = quantity;
                this.stdName = stdName;
            }

            /// <summary>
            /// Constructor, only for (non-component) sample values or the custom value
            /// </summary>
            internal NormalizeEntry(string fullPath,
                                    Value value,
                                    string stdName) {
                // Leaves nameValue null, so ToString shows stdName unchanged.
                this.fullPath = fullPath;
                this.value = value;
                this.stdName = stdName;
            }

            /// <summary>
            /// The combo box shows this text for the entry. Component entries format namePattern
            /// with quantity as argument 0 and the component name as argument 1, falling back to
            /// stdName when the name is null or empty.
            /// </summary>
            public override string ToString() {
                if (nameValue == null)
                    return stdName;

                string name = nameValue.Get();
                if (name == null || name.Length == 0)
                    name = stdName;

                return String.Format(namePattern, quantity, name);
            }
        }

        /// <summary>
        /// A value event listener that belongs to a normalize editor
        /// </summary>
        private class NormalizeDataSubscriber: ValueSubscriber {
            private NormalizeEditor owner;

            internal NormalizeDataSubscriber(NormalizeEditor owner) {
                this.owner = owner;
            }

            public void initialValue(Value value) {
            }

            public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) {
            }

            /// <summary>
            /// Reacts only when the changed value is the normalize data set itself, compared by
            /// reference; the other callbacks ignore their events.
            /// </summary>
            public void valueChanged(Value value, ValueChange change, AbsTime time) {
                if (value == owner.normalizeData.GetDataSet())
                    owner.updateNormalizeList();
            }
        }

        // Constructor params
        ComboBox normalizeList;

        Label valueLabel;
        FormattedEdit valueEdit;

        Label unitLabel;
        TextBox unitEdit;

        // Generated in constructor
        DataSet sampleInfo;
        FloatValue customDivideValue;

        /// <summary>
        /// Created first in the constructor, so it exists even if reading the data set fails.
        /// </summary>
        NormalizeDataSubscriber ndSubscriber;

        DataSet normalizeDataSet;
        NormalizeData normalizeData;

        /// <summary>
        /// Resolves the current divisor: the value at normValuePath under sampleInfo when the path
        /// is set and names a ReadOnlyFloatValue, otherwise the custom value. E.g. a path
        /// "components[1]." followed by a mass key resolves to that component's mass.
        /// </summary>
        private ReadOnlyFloatValue GetDivideValue() {
            //Check main value first
            string path = normalizeDataSet.getString("normValuePath");

            // sampleInfo is read again from the data set here rather than taken from the field.
            DataSet sampleInfo =
                normalizeDataSet.getDataSet("sampleInfo");

            ReadOnlyFloatValue divideValue = null;
            if (path != null) {
                divideValue =
                    sampleInfo.getValueWeak(path)
                        as ReadOnlyFloatValue;
            }

            if (divideValue == null) {
                divideValue = (FloatValue)normalizeDataSet.getValueWeak("customDivideValue");
            }

            return divideValue;
        }

        public NormalizeEditor(NormalizeData normalizeData,
                               ComboBox normalizeList,
                               Label valueLabel, FormattedEdit valueEdit,
                               Label unitLabel, TextBox unitEdit) {
            // Created outside the try so it exists even when a data set lookup throws.
            ndSubscriber = new NormalizeDataSubscriber(this);
            try {
                this.normalizeData = normalizeData;

                normalizeDataSet = normalizeData.GetDataSet();

                sampleInfo = normalizeDataSet.getDataSet("sampleInfo");

                // A DataSetException from any of these lookups is reported, and the fields
                // assigned after it stay unset.
                customDivideValue = (FloatValue)normalizeDataSet.getValue("customDivideValue");

                this.normalizeList = normalizeList;

                this.valueLabel = valueLabel;
                this.valueEdit = valueEdit;
                this.unitLabel = unitLabel;
                this.unitEdit = unitEdit;
            }
            catch (DataSetException e) {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Copies the custom value and its unit into the edits; an invalid value shows as
        /// undefined. Only Start calls this.
        /// </summary>
        private void updateCustomValue() {
            DoubleEx val = customDivideValue.Get();

            if (val.Valid) {
                valueEdit.Value = val.Value;
            }
            else {
                valueEdit.Undefined = true;
            }
            unitEdit.Text = customDivideValue.Unit;
        }

        public void Start() {
            // Handlers are attached before updateNormalizeList runs, so its setting of
            // SelectedIndex also runs normalizeList_selectedIndexChanged, which sets the enabled
            // state of the custom-value controls.
            normalizeList.SelectedIndexChanged += new EventHandler(normalizeList_selectedIndexChanged);

            valueEdit.Leave += new EventHandler(valueEdit_leave);
            unitEdit.Leave += new EventHandler(unitEdit_leave);

            updateCustomValue();
            // The subscriber is wrapped, so its callbacks arrive through MainThreadListener.
            normalizeDataSet.subscribe(new MainThreadListener(ndSubscriber));
            updateNormalizeList();
        }

        /// <summary>
        /// Reverses Start; the newly created delegates still remove the handlers, because .NET
        /// delegate removal compares target and method.
        /// </summary>
        public void Stop() {
            normalizeDataSet.unSubscribe(ndSubscriber);

            normalizeList.SelectedIndexChanged -= new EventHandler(normalizeList_selectedIndexChanged);

            valueEdit.Leave -= new EventHandler(valueEdit_leave);
            unitEdit.Leave -= new EventHandler(unitEdit_leave);
        }

        /// <summary>
        /// Rebuilds the list in a fixed order: the sample mass if it has an active mass key, then
        /// each component with an active mass key, then the custom value. selectedIndex ends at the
        /// last entry whose value is the current divisor; e.g. with a sample mass and two
        /// components, the custom value is at index 3. If none matches, -1 leaves nothing selected.
        /// </summary>
        private void updateNormalizeList() {
            try {
                Value curValue = GetDivideValue();

                int selectedIndex = -1;
                var normalEntries = new List<NormalizeEntry>();

                // Add the sample mass
                string sampleKey = InfoCollectionManager.getActiveValueKey(sampleInfo, "mass");
                if (sampleKey != null) {
                    Value sampleValue = sampleInfo.getValue(sampleKey);
                    if (sampleValue == curValue)
                        selectedIndex = 0;

                    normalEntries.Add(new NormalizeEntry(
                    sampleKey,
                    sampleValue,
                    sampleInfo.getLocalizedName(sampleKey)));
                }

                VectorValue components = (VectorValue)sampleInfo.getValueWeak("components");

                if (components != null) {
                    // Resource pattern that NormalizeEntry.ToString uses to name each component
                    // entry.
                    String namePattern = LabAssistantResources.GetDefaultString("aw_normalizeUsing");

                    // Add component values
                    for (int i = 0; i < components.Count; i++) {
                        // Components without an active mass key get no entry, so list positions
                        // need not follow component numbers.
                        DataSet comp = (DataSet)components[i];
                        StringValue compNameValue = InfoCollectionManager.getEntryNameValue(components, i);
                        string compStdName = InfoCollectionManager.getUnnamedEntryName(i);
                        string compValueKey = InfoCollectionManager.getActiveValueKey(comp, "mass");
                        if (compValueKey != null) {
                            Value compValue = comp.getValue(compValueKey);
                            if (compValue == curValue)
                                selectedIndex = normalEntries.Count;

                            string quantity = comp.getLocalizedName(compValueKey);
                            // Path relative to sampleInfo, in the form GetDivideValue resolves.
                            string fullPath = String.Format("components[{0}].{1}", i, compValueKey);
                            normalEntries.Add(new NormalizeEntry(fullPath, compValue, compNameValue,
                                                                quantity, namePattern, compStdName));
                        }
                    }
                }

                // Add custom value
                normalEntries.Add(new NormalizeEntry(null,
                    customDivideValue,
                    LabAssistantResources.GetDefaultString("aw_specifiedValue")));
                // The custom entry added just above has a null path and is always last, at Count -
                // 1; choosing it stores null, which GetDivideValue maps back to the custom value.
                if (curValue == customDivideValue)
                    selectedIndex = normalEntries.Count - 1;

                // Clearing and refilling drops the old selection; setting SelectedIndex afterwards
                // raises SelectedIndexChanged when the index changes.
                normalizeList.Items.Clear();
                normalizeList.Items.AddRange(normalEntries.ToArray());

                normalizeList.SelectedIndex = selectedIndex;

            }
            catch (DataSetException e) {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Stores the edit into the custom value when focus leaves; an undefined edit stores
        /// Undefined rather than a number.
        /// </summary>
        private void valueEdit_leave(object source, EventArgs e) {
            if (valueEdit.Undefined) {
                customDivideValue.Set(DoubleEx.Undefined);
            }
            else {
                customDivideValue.Set(valueEdit.Value);
            }
        }

        /// <summary>
        /// Unit.Create only validates the text. A null result or an ArgumentException shows a
        /// warning and keeps the stored unit, while the edit keeps the rejected text; otherwise
        /// setUnit receives the text itself.
        /// </summary>
        private void unitEdit_leave(object source, EventArgs e) {
            Unit unit = null;
            try {
                unit = Unit.Create(unitEdit.Text);
            }
            catch (ArgumentException) {
                // intentionally left blank
            }

            // Unit does not exist
            if (unit == null) {
                MessageBox.Show(unitEdit.TopLevelControl,
                    "The unit entered is not valid.",
                    LabAssistantCore.ApplicationName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }
            customDivideValue.setUnit(unitEdit.Text);
        }

        private void normalizeList_selectedIndexChanged(object source, EventArgs e) {
            // The write lock covers the whole handler and is released in finally, even after a
            // reported DataSetException.
            AcquiredLock l = normalizeDataSet.Lock(LockType.WRITE);
            try {
                int selIndex = normalizeList.SelectedIndex;
                Value newNormValue = null;
                string path = null;
                // With no selection, newNormValue and path both stay null.
                if (selIndex >= 0) {
                    NormalizeEntry entry = (NormalizeEntry)normalizeList.Items[selIndex];
                    newNormValue = entry.value;

                    entry.ToString();

                    path = entry.fullPath;
                }

                Value oldNormValue = GetDivideValue();
                // Writes only when the choice really changes, so when updateNormalizeList selects
                // the entry that already matches the divisor, nothing is written.
                if (oldNormValue != newNormValue) {
                    normalizeDataSet.setString("normValuePath", path);
                }

                // Only the custom entry enables the value and unit edits and their labels.
                bool customValueSelected = newNormValue == customDivideValue;

                valueLabel.Enabled = customValueSelected;
                valueEdit.Enabled = customValueSelected;

                unitLabel.Enabled = customValueSelected;
                unitEdit.Enabled = customValueSelected;
            }
            catch (DataSetException x) {
                Unexpected.exception(x);
            }
            finally {
                l.Unlock();
            }
        }
    }
}
