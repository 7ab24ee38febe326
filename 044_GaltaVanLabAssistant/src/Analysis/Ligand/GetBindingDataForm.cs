/*
 * A dialog that lets the user choose a results document, either from the open documents or by
 * browsing, or an empty source that has only a name. For a document, the user then picks an energy
 * column and an injection source from its data. Choosing a document runs SelectSource, which scans
 * the root data set recursively for energy-capable float columns and for volume-like injection
 * candidates. It fills the two combo boxes from arrays kept in the same order. Callers read
 * getEnergies and getInjections after the dialog closes. The first call extracts both series under
 * a read lock, merges them by time into two double arrays and caches them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.UI;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Ligand {
    public class GetBindingDataForm : Form {
	private System.Windows.Forms.RadioButton emptySourceButton;
	private System.Windows.Forms.Button browseButton;
	private System.Windows.Forms.ComboBox fileNameList;
	private System.Windows.Forms.RadioButton getSourceButton;
	private System.Windows.Forms.GroupBox sourceDataGroup;
	private System.Windows.Forms.Button okButton;
	private System.Windows.Forms.Button cancelButton;
	private System.Windows.Forms.Button helpButton;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.ComboBox integralsList;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.ComboBox injectionsList;
	private System.Windows.Forms.TextBox sourceNameEdit;
	
        private DataSet currentDataSet;
        /// <summary>
        /// Results documents in the same order as the items of fileNameList, so a selected index
        /// there maps directly into this array; rebuilt by UpdateResultsSources.
        /// </summary>
        private ResultsDocument[] m_resultsDocuments;
        /// <summary>
        /// The document whose data is loaded; kept so the file list can reselect it after each
        /// rebuild, and used by getSourceFile.
        /// </summary>
        private ResultsDocument m_chosenResultsDoc;

        /// <summary>
        /// Parallel to the integralsList items: entry i is the table column shown as item i.
        /// </summary>
        private TableColumn[] integralColumns;
        /// <summary>
        /// Parallel to the injectionsList items; entry 0 is null for the "&lt;None&gt;" item, the
        /// others are either a TableColumn or a dotted key string naming a vector or float vector
        /// value.
        /// </summary>
        private Object[] injectionData;

        /// <summary>
        /// Set while the file list is being rebuilt so fileNameList_SelectedIndexChanged ignores
        /// the change events that the rebuild itself raises.
        /// </summary>
        private readonly UpdatingState m_updateState = new UpdatingState();
	private System.Windows.Forms.TextBox edit2;
	private System.Windows.Forms.Label label3;
	private System.Windows.Forms.Label label4;
	private System.Windows.Forms.TextBox edit3;
	
        /// <summary>
        /// Filled by updateEnergyAndInjectionData; both stay null until the first getter call and
        /// are then reused, so later selection changes are not reflected in them.
        /// </summary>
        private double[] injectionArray;
        private double[] energyArray;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        /// <summary>
        /// When allowEmpty is false the source radio buttons, the file list and the name field are
        /// hidden, leaving the Browse button as the visible way to choose a document. The file list
        /// is filled at once so an already open results document can be picked.
        /// </summary>
        public GetBindingDataForm(bool allowEmpty) {
            InitializeComponent();
            if (!allowEmpty) {
                emptySourceButton.Visible = false;
                getSourceButton.Visible = false;
                fileNameList.Visible = false;
                sourceNameEdit.Visible = false;
            }
            UpdateResultsSources();
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if(components != null) components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// In empty-source mode only a non-empty name is required; otherwise the document list must
        /// have been built and both the energy and the injection combo must have a selection, where
        /// the "&lt;None&gt;" injection item counts as one.
        /// </summary>
        private bool IsSelectionValid {
            get {
                if(emptySourceButton.Checked) {
                    if(sourceNameEdit.Text.Length == 0) {
                        return false;
                    }
                }
                else {
                    if(m_resultsDocuments == null) {
                        return false;
                    }
                    if(integralsList.SelectedIndex < 0 || injectionsList.SelectedIndex < 0) {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Called by the control change handlers and after each file-list rebuild, so OK is enabled
        /// only while IsSelectionValid holds.
        /// </summary>
        private void UpdateButtons() {
            bool chosenSource = IsSelectionValid;
            okButton.Enabled = chosenSource;
        }

        /// <summary>
        /// Rebuilds the file list from the currently open documents, keeping only results
        /// documents. The chosen document is reselected by its position among them; if it is no
        /// longer open the index stays -1 and nothing is selected.
        /// </summary>
        private void UpdateResultsSources() {
            // Setting Items and SelectedIndex below raises SelectedIndexChanged; the update handle
            // makes the handler skip those events, which would otherwise call SelectSource again
            // from inside itself.
            using(UpdateHandle updateHandle = m_updateState.BeginUpdate()) {
                IDocument[] docs = DocumentManager.Documents;
                List<ResultsDocument> resultsDocs = new List<ResultsDocument>();
                List<String> docNames = new List<String>();
                int index = -1;
                for(int i = 0; i < docs.Length; i++) {
                    ResultsDocument resultsDoc = docs[i] as ResultsDocument;
                    if(resultsDoc != null) {
                        if(resultsDoc == m_chosenResultsDoc) {
                            index = resultsDocs.Count;
                        }
                        docNames.Add(resultsDoc.Name);
                        resultsDocs.Add(resultsDoc);
                    }
                }
                
                fileNameList.Items.Clear();
                m_resultsDocuments = resultsDocs.ToArray();
                fileNameList.Items.AddRange(docNames.ToArray());
                fileNameList.SelectedIndex = index;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Joins dotted data set paths: ("", "x") gives "x", ("a", "b") gives "a.b", and a null key
        /// returns the base unchanged.
        /// </summary>
        private static string combineKeys(string baseKey,string key) {
            if(baseKey == null || baseKey.Length == 0)
                return key;
            if(key == null)
                return baseKey;
            return baseKey+"."+key;    
        }

        /// <summary>
        /// Looks at every table directly in the data set and returns their sections value when all
        /// tables that have one share the same value, compared with !=. Returns null when no table
        /// has sections or when two tables have differing ones.
        /// </summary>
        internal static TableSectionsValue FindCommonTableSectionsValue(DataSet dataSet) {
            string[] keys = dataSet.getKeys();
            TableSectionsValue chosenTableSections = null;
            for(int i = 0;i < keys.Length;++i) {
                string key = keys[i];
                TableValue tableValue = dataSet.getValue(key) as TableValue;
                if(tableValue != null) {
                    TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(tableValue, false);
                    if(sections != null) {
                        if(chosenTableSections == null)
                            chosenTableSections = sections;
                        else if(sections != chosenTableSections) {
                            return null;
                        }
                    }
                }
            }
            return chosenTableSections;
        }


        /// <summary>
        /// Returns the data set holding the last path element: "a.b.t" yields the child at "a.b",
        /// and a path without a dot yields the data set itself.
        /// </summary>
        private static DataSet GetParent(DataSet dataSet,string path) {
            int lastIndex = path.LastIndexOf('.');
            if(lastIndex < 0)
                return dataSet;
            string parentStr = path.Substring(0,lastIndex);
            return dataSet.getDataSet(parentStr);
        }

		/// <summary>
		/// Prefers the sections stored with the column's own table; failing that, falls back to a
		/// sections value shared by all tables in the table's parent data set, which may also be
		/// null.
		/// </summary>
		internal static TableSectionsValue GetTableSections(DataSet dataSet, TableColumn column) {
			TableValue table = dataSet.getTable(column.Path);
			TableSectionsValue chosenTableSections = TableSectionsValue.getSectionsFromTable(table, false);
			if(chosenTableSections != null)
				return chosenTableSections;

			DataSet parent = GetParent(dataSet, column.Path);

			chosenTableSections = FindCommonTableSectionsValue(parent);
			return chosenTableSections;
		}

		internal static bool ExistsCommonTableSectionsValue(DataSet dataSet) {
			TableSectionsValue chosenTableSections = FindCommonTableSectionsValue(dataSet);
			return chosenTableSections != null;
		}

		/// <summary>
		/// Recursive worker: walks keys that have a localized name, descends into child data sets
		/// with the dotted path extended, and collects float table columns that can give an energy.
		/// A column qualifies when it has no unit or none Unit.Create resolves, a unit derived from
		/// joule, or a unit derived from watt provided sections are available, because
		/// ExtractEnergies integrates such columns per section.
		/// </summary>
		internal static void FindIntegralColumns(DataSet dataSet,string baseKey,List<TableColumn> columns) {
            try {
				// Computed per data set level, so a common sections value only lets watt columns
				// qualify in tables at this same level.
				bool hasCommonSections = ExistsCommonTableSectionsValue(dataSet);
                
				KeyEnumerator keyEnum = dataSet.enumerateKeys();
				while(keyEnum.hasMoreKeys()) {
					String key = keyEnum.nextKey();
					if(dataSet.getLocalizedName(key) != null) {
						Value value = dataSet.getValue(key);
						if(value.getType().Type == DataType.TABLE) {
							TableValue table = (TableValue) value;
							bool sections = TableSectionsValue.tableHasSections(table) || hasCommonSections;

							KeyEnumerator tableKeyEnum = table.enumerateKeys();
							while(tableKeyEnum.hasMoreKeys()) {
								String tableKey = tableKeyEnum.nextKey();
								if(table.getColumnType(tableKey).Type == DataType.FLOAT) {
									String unit = table.getColumnUnit(tableKey);
									Unit baseUnit = null;
									if(unit != null)
										baseUnit = Unit.Create(unit);
									if(baseUnit == null || baseUnit.DerivedFrom(Unit.JOULE) ||
										(baseUnit.DerivedFrom(Unit.WATT) && sections)) {
										columns.Add(new TableColumn(combineKeys(baseKey,key),tableKey));
									}
								}
							}
						}
						else if(value.getType().Type == DataType.DATASET) {
							FindIntegralColumns((DataSet) value,combineKeys(baseKey,key),columns);
						}
					}
				}
			}
			catch(DataSetException ex) {
				// A data set error stops the scan of this level and is reported; columns found so
				// far stay in the list.
				Unexpected.exception(ex);
			}
		}

		/// <summary>
		/// Entry point: holds a read lock on the root for the whole recursive scan; the returned
		/// paths are relative to this root.
		/// </summary>
		internal static TableColumn[] FindIntegralColumns(DataSet dataSet) {
			List<TableColumn> columns = new List<TableColumn>();
			using(dataSet.Lock(LockType.READ)) {
				FindIntegralColumns(dataSet,"",columns);
			}
			return columns.ToArray();
		}

		/// <summary>
		/// True only for a float value whose unit resolves to a unit derived from cubic metre;
		/// other value types and units that Unit.Create does not resolve give false.
		/// </summary>
		private bool valueIsVolume(Value value) {
            try {
                if(value.getType().Type == DataType.FLOAT) {
                    FloatValue floatValue = (FloatValue) value;
					string unit = floatValue.Unit;
					Unit baseUnit = Unit.Create(unit);
					if(baseUnit == null)
						return false;
					if(baseUnit.DerivedFrom(Unit.CUBICMETER))
						return(true);
                    return false;
                }
            }
            catch(DataSetException ex) {
                Unexpected.exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Any data set error while searching is treated as no volume.
        /// </summary>
        private bool datasetContainsVolume(DataSet dataSet) {
            try {
                String volumeKey = FindVolume(dataSet);
				return volumeKey != null;
            }
            catch(DataSetException) {
            }
            return false;
        }

        /// <summary>
        /// Recursive worker that gathers injection candidates into data: float table columns with
        /// no unit or a volume unit are added as TableColumn, qualifying vectors and all float
        /// vectors by their dotted key string, and nested data sets are searched. Only keys with a
        /// localized name are considered.
        /// </summary>
        public void findInjectionData(DataSet dataSet, String baseKey, ArrayList data) {
            try {
				KeyEnumerator keyEnum = dataSet.enumerateKeys();
				while(keyEnum.hasMoreKeys()) {
					String key = keyEnum.nextKey();
					if(dataSet.getLocalizedName(key) != null) {
						Value value = dataSet.getValue(key);
						if(value.getType().Type == DataType.TABLE) {
							TableValue table = (TableValue) value;
							KeyEnumerator tableKeyEnum = table.enumerateKeys();
							while(tableKeyEnum.hasMoreKeys()) {
								String tableKey = tableKeyEnum.nextKey();
								if(table.getColumnType(tableKey).Type == DataType.FLOAT) {
									String unit = table.getColumnUnit(tableKey);
									Unit baseUnit = null;
									if(unit != null)
										baseUnit = Unit.Create(unit);
									if(baseUnit == null || baseUnit.DerivedFrom(Unit.CUBICMETER)) {
										data.Add(new TableColumn(combineKeys(baseKey,key),tableKey));
									} 
								}
							}
						} 
						else if(value.getType().Type == DataType.VECTOR) {
							VectorValue vector = (VectorValue) value;
							// A vector is added once, at its first element that is a volume float
							// or a data set containing a volume; elements failing the test are
							// skipped, and a vector without such an element adds nothing.
							for(int i = 0; i < vector.Count;i++) {
								Value element = vector[i];
								if(element.getType().Type == DataType.FLOAT) {
                                    if(!valueIsVolume(element))
                                       continue;
									data.Add(combineKeys(baseKey,key));
									break;
                                }
                                else if(element.getType().Type == DataType.DATASET) {
                                    if(!datasetContainsVolume((DataSet) element)) {
                                        continue;
                                    }
									data.Add(combineKeys(baseKey,key));
                                    break;
                                }
							}
						}
						else if(value.getType().Type == DataType.DATASET) {
							DataSet childDataSet = (DataSet) value;
							findInjectionData(childDataSet,combineKeys(baseKey,key),data);
						}
                        else if(value.getType().Type == DataType.FLOATVECTOR) {
							data.Add(combineKeys(baseKey,key));
                        }
                    }
				}
            }
            catch(DataSetException ex) {
                Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// The leading null becomes the "&lt;None&gt;" item in the injection list, so real
        /// candidates start at index 1.
        /// </summary>
        public Object[] findInjectionData(DataSet dataSet) {
            ArrayList data = new ArrayList();
            data.Add(null);
            using(dataSet.Lock(LockType.READ)) {
                findInjectionData(dataSet,"",data);
            }
			Object[] finalData = new Object[data.Count];
			data.CopyTo(finalData);
            return finalData;
        }

        /// <summary>
        /// Makes the document current, refreshes the file list so it shows the document as
        /// selected, then refills both combos from fresh scans of its root data. The first energy
        /// column is preselected, and the first real injection candidate if there is one, else
        /// "&lt;None&gt;".
        /// </summary>
        private void SelectSource(ResultsDocument resultsDoc) {
            m_chosenResultsDoc = resultsDoc;
            UpdateResultsSources();
            currentDataSet = resultsDoc.RootData;

            integralColumns = FindIntegralColumns(currentDataSet);
            integralsList.Items.Clear();
            for(int i = 0;i < integralColumns.Length;i++) {
                // Each item reads as the localized path of the table followed by the column's
                // localized name in brackets.
                integralsList.Items.Add(currentDataSet.getLocalizedPath(integralColumns[i].Path)+
                    " ["+currentDataSet.getTable(integralColumns[i].Path).getLocalizedName(integralColumns[i].ColumnName)+"]");
            }
            if(integralsList.Items.Count > 0)
                integralsList.SelectedIndex = 0;

            injectionData = findInjectionData(currentDataSet);
            injectionsList.Items.Clear();
            for(int i = 0;i < injectionData.Length;i++) {
                if(injectionData[i] == null) {
                    injectionsList.Items.Add("<None>");
                }
                else if(injectionData[i] is TableColumn) {
                    TableColumn column = (TableColumn) injectionData[i];
                    injectionsList.Items.Add(currentDataSet.getLocalizedPath(column.Path)+
                        " ["+currentDataSet.getTable(column.Path).getLocalizedName(column.ColumnName)+"]");
                }
                else {
                    injectionsList.Items.Add(currentDataSet.getLocalizedPath((String)injectionData[i]));
                }
            }
            if(injectionsList.Items.Count > 1)
                injectionsList.SelectedIndex = 1;
            else
                injectionsList.SelectedIndex = 0;
        }

        /// <summary>
        /// Opens a document browser restricted to results documents; a cancelled browse returns
        /// without changes. The file list is refreshed afterwards so a document opened by the
        /// browser appears in it.
        /// </summary>
        private void browseButton_click(Object source, EventArgs e) {
            try {
                IDocument doc = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this,
                    new Type[] {typeof(ResultsDocument)},"ResultsBrowser");
                if(doc == null)
                    return;
                if(doc is ResultsDocument) {
                    ResultsDocument resultsDoc = (ResultsDocument) doc;
                    SelectSource(resultsDoc);
                }
                else {
                    // Wrong type, clear the selection
                    m_chosenResultsDoc = null;
                    currentDataSet = null;
                }
                UpdateResultsSources();
            }
            catch(DataSetException ex) {
                Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// Turns the chosen column into intervals with values, whose times drive the merge in
        /// updateEnergyAndInjectionData. When Unit.Create returns null for the column's unit, the
        /// result is an empty array.
        /// </summary>
        internal static IntervalData[] ExtractEnergies(DataSet dataSet,TableColumn column) {
            ArrayList dataList = new ArrayList();
            TableValue table = dataSet.getTable(column.Path);
            String integralKey = column.ColumnName;
            TableInfoDistiller.ColumnInfo timeColumn = TableInfoDistiller.findTimeColumn(table);
            String timeKey = null;
            if(timeColumn != null)
                timeKey = timeColumn.name;

            String unit = table.getColumnUnit(integralKey);
            Unit baseUnit = Unit.Create(unit);

            if(baseUnit != null) {
                // Joule columns already hold integrated values, so this branch only picks which
                // rows to report.
                if(baseUnit.DerivedFrom(Unit.JOULE)) {
                    TableSectionsValue sections = GetTableSections(dataSet,column);

                    IDoubleVector energyData = table.getDoubleColumn(integralKey);
                    IDoubleVector timeData = (timeKey == null ? null : table.getDoubleColumn(timeKey));
                    IBoolVector connectionData = table.getConnectionColumn();

                    // With sections and times, one value per section is reported: starting at the
                    // row findLastLower returns for the section end, rows flagged in the
                    // connection column are walked back over while their time is still within the
                    // section, and the value at the first unflagged row reached is stamped with
                    // the section's start and end.
                    if(sections != null && timeData != null) {
                        GaltaVan.Util.StdMath.IncrementalVectorScanner timeScanner = new GaltaVan.Util.StdMath.IncrementalVectorScanner(timeData);

                        for(int sectionIndex = 0; sectionIndex < sections.getNumSections(); sectionIndex++) {
                            double unitStart = sections.getSectionStart(table,sectionIndex);
                            double unitEnd = sections.getSectionEnd(table,sectionIndex);

                            int index = timeScanner.findLastLower(sections.getSectionEnd(table,sectionIndex));
                            // The walk stops at index 0, so row 0 is only checked by the unflagged
                            // test below; a section whose walk ends on a flagged row gives no
                            // entry.
                            for(;index > 0 && connectionData[index] && timeData[index] >= unitStart; index--)
                                ;
                            if(index >= 0 && !connectionData[index]) {
                                dataList.Add(new IntervalData(unitStart,unitEnd,energyData[index]));
                            }
                        }
                    }
                    else if(timeData == null) {
                        // Without a time column every row becomes an untimed value, which the
                        // merge pairs one to one with injections.
                        for(int i = 0; i < energyData.Count;i++) {
                            dataList.Add(new IntervalData(energyData[i]));
                        }
                    }
                    else {
                        // No baseline sections defined, thus we'll use all
                        for(int i = 0; i < energyData.Count;i++) {
                            // Flagged connection rows are skipped; each remaining row becomes an
                            // interval ending at its row time with no start.
                            if(connectionData[i])
                                continue;
                            dataList.Add(new IntervalData(null,new CDouble(timeData[i]),energyData[i]));
                        } 
                    }
                }
                else {
                    // Baselined integral -- we can't do much against that but subtract the last outside baseline.
                    // So we integrate over the baseline manually.
                    TableSectionsValue sections = GetTableSections(dataSet,column);
                    
                    // For a non-energy unit, the values are integrated per section against the
                    // baseline. Only MAIN (injection) sections that give a valid integral produce an entry,
                    // and sections whose calculation fails are dropped.
                    Integrator integrate = new BaselinedIntegrator(table,integralKey,timeKey,sections);

                    for(int sectionIndex = 0; sectionIndex < sections.getNumSections();sectionIndex++) {
                        TableSection section = sections.Get(sectionIndex);
                        if(section.getType() == SectionType.MAIN) {
                            try {
                                DoubleEx integral = integrate.IntegrateSectionToBaselinelet(sectionIndex);
                                // Invalid integrals and failed calculations both drop the section,
                                // so the result can have fewer entries than there are MAIN
                                // sections.
                                if(integral.Valid) {
                                    dataList.Add(new IntervalData(sections.getSectionStart(table,sectionIndex),sections.getSectionEnd(table,sectionIndex),integral.Value));
                                }
                            }
                            catch(GaltaVan.Util.StdMath.CalculationFailedException) {
                                // Do nothing, data is ignored.
                            }
                        }
                    }                                    
                }
            }
            IntervalData[] finalList = new IntervalData[dataList.Count];
            dataList.CopyTo(finalList);
            return finalList;
        }

        /// <summary>
        /// Finds the volume entry of an injection data set: the keys "volume" and "injectionVolume"
        /// win by name without a unit check, otherwise the first key whose value is a float with a
        /// volume unit, else null.
        /// </summary>
        private String FindVolume(DataSet dataset) {
            if(dataset.exists("volume")) {
                return "volume";
            }
            if(dataset.exists("injectionVolume")) {
                return "injectionVolume";
            }
            String[] keys = dataset.getKeys();
            foreach(string key in keys) {
                Value value = dataset.getValue(key);
                if(valueIsVolume(value)) {
                    return key;                        
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the selected injection candidate into intervals whose values are volumes. null,
        /// the "&lt;None&gt;" item, gives no injections. A key string must name a float vector or a
        /// vector, otherwise ArgumentException is thrown.
        /// </summary>
        private IntervalData[] extractInjections(DataSet dataSet,Object data) {
            if(data == null) {
                return new IntervalData[0];
            }
            List<IntervalData> dataList = new List<IntervalData>();
            if(data is String) {
                string valueKey = (string) data;
                Value value = dataSet.getValue(valueKey);
                if(value is FloatVectorValue) {
                    FloatVectorValue vector = (FloatVectorValue) value;
                    for(int i = 0;i < vector.Count;i++) {
                        double injected = vector[i];

                        // Float vector entries carry no times, so the merge pairs them with energy
                        // steps by position.
                        dataList.Add(new IntervalData(null,null,injected));
                    }
                }
                else if(value is VectorValue) {
                    VectorValue vector = (VectorValue) value;
                    for(int i=0;i<vector.Count;++i) {
                        Value vectorValue = vector[i];
                        // Float elements are taken only when valid, and they carry no time.
                        if(vectorValue.getType().Type == DataType.FLOAT) {
                            FloatValue f = (FloatValue) vectorValue;
                            DoubleEx d = f.Get();
                            if(d.Valid)
                                dataList.Add(new IntervalData(null,null,d.Value));
                        }
                        // Data set elements give their volume, with the optional "time" entry as
                        // start time; elements without a volume key or a volume value are skipped.
                        if(vectorValue.getType().Type == DataType.DATASET) {
                            DataSet dataset = (DataSet) vectorValue;
                            String volumeKey = FindVolume(dataset);
                            if(volumeKey != null) {
                                CDouble volume = dataset.getFloat(volumeKey);
                                if(volume != null) {
                                    CDouble time = null;
                                    if(dataset.exists("time")) {
                                        time = dataset.getFloat("time");
                                    }
                                    dataList.Add(new IntervalData(time,null,volume.doubleValue()));
                                }
                            }
                        }
                    }
                }
                else throw new ArgumentException("Value is not a VectorValue nor a FloatVectorValue");
            }
            else if(data is TableColumn) {
                TableColumn column = (TableColumn) data;
				TableValue table = dataSet.getTable(column.Path);
				String valueKey = column.ColumnName;
				TableInfoDistiller.ColumnInfo timeColumn = TableInfoDistiller.findTimeColumn(table);
				String timeKey = null;
				if(timeColumn != null)
					timeKey = timeColumn.name;

				String unit = table.getColumnUnit(valueKey);
				Unit baseUnit = Unit.Create(unit);
				// Only columns with a volume unit give data; each row becomes an injection
				// starting at that row's time, or untimed when the table has no time column.
				if(baseUnit != null && baseUnit.DerivedFrom(Unit.CUBICMETER)) {
					GetTableSections(dataSet,column);
                    
					IDoubleVector injectionData = table.getDoubleColumn(valueKey);
					IDoubleVector timeData = (timeKey == null ? null : table.getDoubleColumn(timeKey));
						for(int i = 0;i < injectionData.Count;++i) {
							CDouble time = null;
							if(timeData != null) {
								time = new CDouble(timeData[i]);
							}
							dataList.Add(new IntervalData(time,null,injectionData[i]));
						}
				}
            }
			return dataList.ToArray();
        }

        /// <summary>
        /// Merges energy intervals and injection intervals into two arrays, under a read lock on
        /// the current data set that is released in finally. Nothing is computed when no data set
        /// is current, so both getters then return null. A DataSetException is swallowed, leaving
        /// the arrays as they were.
        /// </summary>
        private void updateEnergyAndInjectionData() {
            if(currentDataSet == null) {
                return;
            }

            AcquiredLock dataLock = currentDataSet.Lock(LockType.READ);
            try {
                try {
                    int dataIndex = integralsList.SelectedIndex;
                    IntervalData[] energyIntervals = ExtractEnergies(currentDataSet,integralColumns[dataIndex]);

                    dataIndex = injectionsList.SelectedIndex;
                    IntervalData[] injectionIntervals;
                    if(dataIndex >= 0) {
                        injectionIntervals = extractInjections(currentDataSet, injectionData[dataIndex]);
                    }
                    else {
                        injectionIntervals = new IntervalData[0];
                    }

                    int injectionIndex = 0;
                    ArrayDoubleVector outputTotal = new ArrayDoubleVector();
                    ArrayDoubleVector outputInjections = new ArrayDoubleVector();
					// Each pass consumes at most one energy interval and writes one total, and
					// writes an injection amount only when some injection was assigned to this
					// step. Example: energies over [0,10] and [10,20] with injections of 1, 2 and
					// 1 starting at 2, 12 and 14 give totals E1 and E2 with injections 1 and 3.
					for(int energyIndex = 0; energyIndex < energyIntervals.Length || injectionIndex < injectionIntervals.Length;) {
						IntervalData integral = null;
						if(energyIndex < energyIntervals.Length) {
	                        integral = energyIntervals[energyIndex];
							++energyIndex;
						}
                        IntervalData injectionInterval = null;
						if(injectionIndex < injectionIntervals.Length) {
							injectionInterval = injectionIntervals[injectionIndex];
						}

                        double injection = 0.0;
                        bool isInjection = false;
						bool endReached = false;

						// An energy interval with neither time, or no energy interval at all,
						// means no time matching can be done for this step.
						if(integral != null) {
	                        if(integral.startTime == null && integral.endTime == null)
		                        endReached = true;
		                } 
						else	
							endReached = true;
						// In that case, or when the injection itself has no times, the next
						// injection alone is paired with this step. Running out of injections also
						// ends matching, so the step then gets no injection.
						if(injectionInterval != null) {
							if((endReached || (injectionInterval.startTime == null && injectionInterval.endTime == null))) {
							    injection = injectionInterval.value;
							    isInjection = true;
							    endReached = true;
								injectionIndex++;
							}
						}
						else 
							endReached = true;

						if(!endReached &&
						   integral.startTime != null && injectionInterval.endTime != null &&
						   injectionInterval.endTime.doubleValue() < integral.startTime.doubleValue())
						{
							integral = null;
							energyIndex--;
							endReached = true;
							isInjection = true;
						}
                        
						if(!endReached) {                        
							// For an interval with an end time, all following injections that
							// start before that end, or have no start, are summed into this step;
							// an injection with no start ends the sum right after it is added.
							if(integral.endTime != null) {
								while(injectionIndex < injectionIntervals.Length && (injectionIntervals[injectionIndex].startTime == null || injectionIntervals[injectionIndex].startTime.doubleValue() < integral.endTime.doubleValue())) {
									isInjection = true;
									injection += injectionIntervals[injectionIndex].value;
									injectionIndex++;
									if(injectionIntervals[injectionIndex-1].startTime == null)
										break;
								}
							}
							else {
								// Assume that all following injections (if any) are one interval
								if(injectionIndex < injectionIntervals.Length) {
									injection += injectionIntervals[injectionIndex++].value;
									isInjection = true;
								}
							}
						}
						
						// A step with no energy, reached when only injections are left, records
						// 0.0 as its total.
						outputTotal.Add(integral != null ? integral.value : 0.0);
						
	                    if(isInjection) 
							outputInjections.Add(injection);
					}
                    /**
                     * Setting up output depending on settings of this dialog.
                     */
                    injectionArray = new double[outputInjections.Count];
                    outputInjections.CopyTo(injectionArray,0);

                    energyArray = new double[outputTotal.Count];
                    outputTotal.CopyTo(energyArray,0);
                }
                catch(DataSetException) {
                }
            }
            finally {
                dataLock.Unlock();
            }
        }
        /// <summary>
        /// Computes both arrays on the first call of either getter and returns the cached result
        /// afterwards; returns null when no source data set was chosen.
        /// </summary>
        public double[] getEnergies() {
            if(energyArray == null && injectionArray == null) {
                updateEnergyAndInjectionData();
            }
            return energyArray;
        }

        /// <summary>
        /// Shares the cache with getEnergies; its length can differ from the energy array, since
        /// steps without an assigned injection add nothing here.
        /// </summary>
        public double[] getInjections() {
            if(energyArray == null && injectionArray == null) {
                updateEnergyAndInjectionData();
            }
            return injectionArray;
        }

        /// <summary>
        /// Returns the "experimentInfo" child of the chosen data, or null when it is absent or no
        /// document was chosen.
        /// </summary>
        public DataSet getExperimentInfo() {
            if(currentDataSet == null || !currentDataSet.exists("experimentInfo"))
                return null;
            try {
                return currentDataSet.getDataSet("experimentInfo");
            }
            catch(DataSetException ex) {
                Unexpected.exception(ex);
            }
            return null;
        }

        /// <summary>
        /// In empty-source mode the typed name becomes an unqualified file; otherwise the chosen
        /// document's file is returned, or null when none is chosen.
        /// </summary>
        public AbstractFile getSourceFile() {
			if(emptySourceButton.Checked)
				return new UnqualifiedFile(sourceNameEdit.Text);
			else if(m_chosenResultsDoc != null)
				return m_chosenResultsDoc.File;
			else
				return null;
        }

        /// <summary>
        /// The two radio buttons decide which side is usable: the name field in empty mode, the
        /// file list and the data group otherwise.
        /// </summary>
        private void emptySourceButton_checkedChanged(Object source, EventArgs e) {
            bool generateDataChecked = emptySourceButton.Checked;

            sourceNameEdit.Enabled = generateDataChecked;
            fileNameList.Enabled = !generateDataChecked;
            UIUtil.setEnabledRecursive(sourceDataGroup,!generateDataChecked);
            UpdateButtons();
        }

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
	    this.emptySourceButton = new System.Windows.Forms.RadioButton();
	    this.browseButton = new System.Windows.Forms.Button();
	    this.fileNameList = new System.Windows.Forms.ComboBox();
	    this.getSourceButton = new System.Windows.Forms.RadioButton();
	    this.sourceDataGroup = new System.Windows.Forms.GroupBox();
	    this.edit3 = new System.Windows.Forms.TextBox();
	    this.label4 = new System.Windows.Forms.Label();
	    this.label3 = new System.Windows.Forms.Label();
	    this.edit2 = new System.Windows.Forms.TextBox();
	    this.injectionsList = new System.Windows.Forms.ComboBox();
	    this.label2 = new System.Windows.Forms.Label();
	    this.integralsList = new System.Windows.Forms.ComboBox();
	    this.label1 = new System.Windows.Forms.Label();
	    this.okButton = new System.Windows.Forms.Button();
	    this.cancelButton = new System.Windows.Forms.Button();
	    this.helpButton = new System.Windows.Forms.Button();
	    this.sourceNameEdit = new System.Windows.Forms.TextBox();
	    this.sourceDataGroup.SuspendLayout();
	    this.SuspendLayout();
	    // 
	    // emptySourceButton
	    // 
	    this.emptySourceButton.Location = new System.Drawing.Point(14, 104);
	    this.emptySourceButton.Name = "emptySourceButton";
	    this.emptySourceButton.Size = new System.Drawing.Size(100, 23);
	    this.emptySourceButton.TabIndex = 1;
	    this.emptySourceButton.Text = "Empty source";
	    this.emptySourceButton.CheckedChanged += new System.EventHandler(this.emptySourceButton_checkedChanged);
	    // 
	    // browseButton
	    // 
	    this.browseButton.Location = new System.Drawing.Point(386, 6);
	    this.browseButton.Name = "browseButton";
	    this.browseButton.Size = new System.Drawing.Size(104, 23);
	    this.browseButton.TabIndex = 3;
	    this.browseButton.Text = "Browse...";
	    this.browseButton.Click += new System.EventHandler(this.browseButton_click);
	    // 
	    // fileNameList
	    // 
	    this.fileNameList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
	    this.fileNameList.Location = new System.Drawing.Point(130, 6);
	    this.fileNameList.Name = "fileNameList";
	    this.fileNameList.Size = new System.Drawing.Size(248, 21);
	    this.fileNameList.TabIndex = 2;
	    this.fileNameList.SelectedIndexChanged += new System.EventHandler(this.fileNameList_SelectedIndexChanged);
	    // 
	    // getSourceButton
	    // 
	    this.getSourceButton.Checked = true;
	    this.getSourceButton.Location = new System.Drawing.Point(14, 6);
	    this.getSourceButton.Name = "getSourceButton";
	    this.getSourceButton.Size = new System.Drawing.Size(96, 23);
	    this.getSourceButton.TabIndex = 0;
	    this.getSourceButton.TabStop = true;
	    this.getSourceButton.Text = "Get data from";
	    // 
	    // sourceDataGroup
	    // 
	    this.sourceDataGroup.Controls.Add(this.edit3);
	    this.sourceDataGroup.Controls.Add(this.label4);
	    this.sourceDataGroup.Controls.Add(this.label3);
	    this.sourceDataGroup.Controls.Add(this.edit2);
	    this.sourceDataGroup.Controls.Add(this.injectionsList);
	    this.sourceDataGroup.Controls.Add(this.label2);
	    this.sourceDataGroup.Controls.Add(this.integralsList);
	    this.sourceDataGroup.Controls.Add(this.label1);
	    this.sourceDataGroup.Location = new System.Drawing.Point(6, 8);
	    this.sourceDataGroup.Name = "sourceDataGroup";
	    this.sourceDataGroup.Size = new System.Drawing.Size(496, 90);
	    this.sourceDataGroup.TabIndex = 4;
	    this.sourceDataGroup.TabStop = false;
	    this.sourceDataGroup.Text = "Get data from";
	    // 
	    // edit3
	    // 
	    this.edit3.BackColor = System.Drawing.SystemColors.Control;
	    this.edit3.Location = new System.Drawing.Point(444, 58);
	    this.edit3.Name = "edit3";
	    this.edit3.ReadOnly = true;
	    this.edit3.Size = new System.Drawing.Size(38, 20);
	    this.edit3.TabIndex = 4;
	    this.edit3.Text = "dm^3";
	    // 
	    // label4
	    // 
	    this.label4.Location = new System.Drawing.Point(418, 62);
	    this.label4.Name = "label4";
	    this.label4.Size = new System.Drawing.Size(26, 14);
	    this.label4.TabIndex = 6;
	    this.label4.Text = "Unit";
	    // 
	    // label3
	    // 
	    this.label3.Location = new System.Drawing.Point(418, 34);
	    this.label3.Name = "label3";
	    this.label3.Size = new System.Drawing.Size(26, 14);
	    this.label3.TabIndex = 7;
	    this.label3.Text = "Unit";
	    // 
	    // edit2
	    // 
	    this.edit2.BackColor = System.Drawing.SystemColors.Control;
	    this.edit2.Location = new System.Drawing.Point(444, 30);
	    this.edit2.Name = "edit2";
	    this.edit2.ReadOnly = true;
	    this.edit2.Size = new System.Drawing.Size(38, 20);
	    this.edit2.TabIndex = 5;
	    this.edit2.Text = "J";
	    // 
	    // injectionsList
	    // 
	    this.injectionsList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
	    this.injectionsList.Location = new System.Drawing.Point(124, 58);
	    this.injectionsList.Name = "injectionsList";
	    this.injectionsList.Size = new System.Drawing.Size(288, 21);
	    this.injectionsList.TabIndex = 1;
	    this.injectionsList.SelectedIndexChanged += new System.EventHandler(this.injectionsList_SelectedIndexChanged);
	    // 
	    // label2
	    // 
	    this.label2.Location = new System.Drawing.Point(14, 62);
	    this.label2.Name = "label2";
	    this.label2.Size = new System.Drawing.Size(84, 16);
	    this.label2.TabIndex = 3;
	    this.label2.Text = "Injection data";
	    // 
	    // integralsList
	    // 
	    this.integralsList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
	    this.integralsList.Location = new System.Drawing.Point(124, 30);
	    this.integralsList.Name = "integralsList";
	    this.integralsList.Size = new System.Drawing.Size(288, 21);
	    this.integralsList.TabIndex = 2;
	    this.integralsList.SelectedIndexChanged += new System.EventHandler(this.integralsList_SelectedIndexChanged);
	    // 
	    // label1
	    // 
	    this.label1.Location = new System.Drawing.Point(14, 32);
	    this.label1.Name = "label1";
	    this.label1.Size = new System.Drawing.Size(66, 23);
	    this.label1.TabIndex = 0;
	    this.label1.Text = "Energy data";
	    // 
	    // okButton
	    // 
	    this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
	    this.okButton.Location = new System.Drawing.Point(268, 136);
	    this.okButton.Name = "okButton";
	    this.okButton.Size = new System.Drawing.Size(75, 23);
	    this.okButton.TabIndex = 5;
	    this.okButton.Text = "OK";
	    // 
	    // cancelButton
	    // 
	    this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
	    this.cancelButton.Location = new System.Drawing.Point(348, 136);
	    this.cancelButton.Name = "cancelButton";
	    this.cancelButton.Size = new System.Drawing.Size(75, 23);
	    this.cancelButton.TabIndex = 6;
	    this.cancelButton.Text = "Cancel";
	    // 
	    // helpButton
	    // 
	    this.helpButton.Location = new System.Drawing.Point(426, 136);
	    this.helpButton.Name = "helpButton";
	    this.helpButton.Size = new System.Drawing.Size(75, 23);
	    this.helpButton.TabIndex = 7;
	    this.helpButton.Text = "Help";
	    // 
	    // sourceNameEdit
	    // 
	    this.sourceNameEdit.Enabled = false;
	    this.sourceNameEdit.Location = new System.Drawing.Point(132, 106);
	    this.sourceNameEdit.Name = "sourceNameEdit";
	    this.sourceNameEdit.Size = new System.Drawing.Size(286, 20);
	    this.sourceNameEdit.TabIndex = 8;
	    this.sourceNameEdit.Text = "Source 2";
	    this.sourceNameEdit.TextChanged += new System.EventHandler(this.sourceNameEdit_TextChanged);
	    // 
	    // GetBindingDataForm
	    // 
	    this.AcceptButton = this.okButton;
	    this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
	    this.CancelButton = this.cancelButton;
	    this.ClientSize = new System.Drawing.Size(506, 168);
	    this.Controls.Add(this.sourceNameEdit);
	    this.Controls.Add(this.helpButton);
	    this.Controls.Add(this.cancelButton);
	    this.Controls.Add(this.okButton);
	    this.Controls.Add(this.browseButton);
	    this.Controls.Add(this.getSourceButton);
	    this.Controls.Add(this.fileNameList);
	    this.Controls.Add(this.emptySourceButton);
	    this.Controls.Add(this.sourceDataGroup);
	    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
	    this.HelpButton = true;
	    this.MaximizeBox = false;
	    this.MinimizeBox = false;
	    this.Name = "GetBindingDataForm";
	    this.ShowInTaskbar = false;
	    this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
	    this.Text = "Get Binding Analysis Data";
	    this.sourceDataGroup.ResumeLayout(false);
	    this.sourceDataGroup.PerformLayout();
	    this.ResumeLayout(false);
	    this.PerformLayout();

	}
	#endregion

        /// <summary>
        /// Ignored during list rebuilds; otherwise maps the selected item through the parallel
        /// document array and loads that document.
        /// </summary>
        private void fileNameList_SelectedIndexChanged(object sender, System.EventArgs e) {
            if(m_updateState.IsUpdating)
                return;

            int selected = fileNameList.SelectedIndex;
            ResultsDocument doc = m_resultsDocuments[selected];
            SelectSource(doc);
            UpdateButtons();
        }

        /// <summary>
        /// Name, energy and injection changes only need the OK button state checked again.
        /// </summary>
        private void sourceNameEdit_TextChanged(object sender, System.EventArgs e) {
            UpdateButtons();
        }

        private void injectionsList_SelectedIndexChanged(object sender, System.EventArgs e) {
            UpdateButtons();
        }

        private void integralsList_SelectedIndexChanged(object sender, System.EventArgs e) {
            UpdateButtons();
        }
    }
}
