/*
 * Exports a results document's experiment information (summary, general info, per-sample data,
 * administrative data and optional wizard and device sections) through an abstract exporter whose
 * subclasses supply the concrete output format. BeginWrite first checks that the target file can
 * be created, then runs the subclass's Write on a background thread through a private Operation
 * that callers poll for progress and completion or cancel. OutputAll writes the sections in a
 * fixed order between Begin and End, and checks a shared abort flag before each section. Field
 * labels and strings come from a nested Exposer, which reads the same results DataSet and calls
 * back into the exporter for WrapString and HardSpace. Sample data is laid out either one sample
 * after another or as tables with one column per sample, recursing into nested DataSets and
 * vectors of component DataSets. MimicSorter reorders items to follow a given key order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.DataSets;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Results
{
    /// <summary>
    /// Reorders items so that their keys follow a reference ordering. Keys missing from that
    /// ordering keep their relative order and are placed after the ordered ones.
    /// </summary>
    public class MimicSorter<T>
    {
        /// <summary>
        /// Groups objects by key, keeping each key's objects in their input order, then emits the
        /// groups in orderedKeys order, then any leftover groups in order of their key's first
        /// appearance in keys. Example: keys [b,a,b,c], objects [1,2,3,4], orderedKeys [a,b] gives
        /// the groups a:[2], b:[1,3], c:[4], and the result is [2,1,3,4]. objects must be at least
        /// as long as keys. A null key throws from the Dictionary.
        /// </summary>
        public static S[] Sort<S>(T[] keys, S[] objects, T[] orderedKeys)
        {
            Dictionary<T, List<S>> keyInfos = new Dictionary<T, List<S>>();
            // Add all the user's values
            for (int i = 0; i < keys.Length; ++i)
            {
                T key = keys[i];
                S obj = objects[i];
                // Repeated keys collect into one list, so all objects sharing a key come out next
                // to each other.
                if (!keyInfos.ContainsKey(key))
                    keyInfos[key] = new List<S>();
                keyInfos[key].Add(obj);
            }
            // Rearrange them into the column order
            S[] ret = new S[keys.Length];
            int index = 0;
            for (int sampleIndex = 0; sampleIndex < orderedKeys.Length; ++sampleIndex)
            {
                T sampleKey = orderedKeys[sampleIndex];
                if (keyInfos.ContainsKey(sampleKey))
                {  // If this sample has component information to output.
                    List<S> objs = keyInfos[sampleKey];
                    // Removing the group once it is emitted means a key repeated in orderedKeys is
                    // output only once. It also keeps the leftover pass below from emitting the
                    // group again.
                    keyInfos.Remove(sampleKey);
                    for (int j = 0; j < objs.Count; ++j)
                    { // Output our values
                        ret[index++] = objs[j];
                    }
                }
            }
            // If every key appeared in orderedKeys, index already equals the length and the
            // fallback pass is skipped.
            if (index < ret.Length)
            {
                // Walking keys rather than the dictionary makes the leftover groups come out in
                // order of first appearance. Removal ensures each group is emitted once even when
                // its key recurs.
                for (int i = 0; i < keys.Length; ++i)
                {
                    T key = keys[i];
                    if (keyInfos.ContainsKey(key))
                    {
                        List<S> objs = keyInfos[key];
                        keyInfos.Remove(key);
                        for (int j = 0; j < objs.Count; ++j)
                        {  // Output our values
                            ret[index++] = objs[j];
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Reorders the keys themselves by using them as their own objects.
        /// </summary>
        public static T[] Sort(T[] keys, T[] orderedKeys)
        {
            return Sort(keys, keys, orderedKeys);
        }
    }

    /////////////////////
    // ExpInfoExporter //
    /////////////////////
    public abstract class ExpInfoExporter
    {
        /// <summary>
        /// Performs the whole export synchronously on the calling thread. BeginWrite calls it on a
        /// worker thread.
        /// </summary>
        public abstract void Write(string filename,
                                   ExportSettings settings,
                                   string[] sampleKeys);

        /// <summary>
        /// Validation runs on the caller's thread, so an unusable filename throws here before any
        /// thread starts. The returned operation lets the caller poll IsDone and NumBytesWritten
        /// and request cancellation.
        /// </summary>
        public GaltaVan.LabAssistant.UI.IExportOperation BeginWrite(string filename,
                                  ExportSettings settings,
                                  string[] sampleKeys)
        {
            ValidateFilename(filename);
            Operation op = new Operation(this, filename, settings, sampleKeys);
            ThreadEx t = new ThreadEx(new ThreadStart(op.RunWrite));
            t.Name = "ExpInfoExporter";
            t.Start();
            return op;
        }

        /// <summary>
        /// Any exception from opening the file for writing, such as a bad path or denied access,
        /// propagates to BeginWrite's caller.
        /// </summary>
        private void ValidateFilename(string filename)
        {   // The only way to detect an invalid filename reliably
            // is to try to create it and see if it throws an exception.
            // This leaves a file lying around.
            using (StreamWriter temp = new StreamWriter(filename))
            {
                temp.Close();
            }
        }

        /// <summary>
        /// Wraps one background export. It holds its own copies of the arguments so the caller can
        /// change them after BeginWrite returns without affecting the running write.
        /// </summary>
        private class Operation : IExportOperation, ICancellableOperation
        {
            internal Operation(ExpInfoExporter owner, string filename,
                               ExportSettings settings, string[] sampleKeys)
            {
                this.owner = owner;
                this.filename = filename;
                // MemberwiseClone of ExportSettings copies all of its bool fields. The worker
                // therefore sees a snapshot rather than the caller's object.
                this.settings = (ExportSettings)settings.Clone();
                // Shallow copy of the key array. Strings are immutable, so this fully isolates the
                // keys.
                this.sampleKeys = (string[])sampleKeys.Clone();
            }
            /// <summary>
            /// Thread entry point. Exceptions are handed to Unexpected.exception rather than
            /// escaping the thread, and the finally sets isDone whether the write succeeds or
            /// fails.
            /// </summary>
            internal void RunWrite()
            {
                try
                {
                    owner.Write(filename, settings, sampleKeys);
                }
                catch (Exception ex)
                {
                    Unexpected.exception(ex);
                }
                finally
                {
                    isDone = true;
                }
            }
            public void Cancel()
            {
                // Only raises the owner's abort flag. The write stops before the next section.
                owner.Abort();
            }
            public string Filename
            {
                get
                {
                    return filename;
                }
            }
            /// <summary>
            /// Reports Undefined while the owner is not between Begin and End, and also if the
            /// owner's property throws. This keeps progress polling from the UI free of exceptions.
            /// </summary>
            public LongEx NumBytesWritten
            {
                get
                {
                    try
                    {
                        return owner.IsOutputting ? owner.NumBytesWritten
                                                  : LongEx.Undefined;
                    }
                    catch (Exception)
                    {
                        return LongEx.Undefined;
                    }
                }
            }
            public bool IsDone
            {
                get
                {
                    return isDone;
                }
            }

            private ExpInfoExporter owner;
            private string filename;
            private ExportSettings settings;
            private string[] sampleKeys;
            private bool isDone;
        }

        /// <summary>
        /// Hint for how a derived format may style a field. Callers combine Bold | Italic, which
        /// produces an unnamed value, and the base OutputColumns and OutputField overloads ignore
        /// the style entirely.
        /// </summary>
        protected enum FieldStyle
        {
            Normal,
            Italic,
            Bold,
        }

        /// <summary>
        /// The section switches and layout options for one export. Only bool fields, so Clone
        /// yields an independent copy.
        /// </summary>
        public class ExportSettings : System.ICloneable
        {
            public object Clone()
            {
                return MemberwiseClone();
            }

            internal bool includeExpInfo;
            internal bool includeSummary;
            internal bool includeGeneralExperimentInfo;
            internal bool includeSampleInfo;
            internal bool includeAdministrative;
            internal bool includeWizardSettings;
            internal bool includeDevices;
            internal bool hideEmptyFields;
            internal bool useTables;
        }


        /////////////////
        // Constructor //
        /////////////////
        public ExpInfoExporter(DataSet resultsData, AbstractFile resultsFile)
        {
            // resultsData must be assigned before the Exposer is built, because the Exposer
            // constructor reads owner.resultsData.
            this.resultsData = resultsData;
            this.resultsFile = resultsFile;
            expInfoExposer = new Exposer(this);
        }

        /// <summary>
        /// Delegates to the other constructor with the document's root data and file, then creates
        /// a fresh Exposer.
        /// </summary>
        public ExpInfoExporter(ResultsDocument resultsDocument)
            : this(resultsDocument.RootData, resultsDocument.File)
        {
            expInfoExposer = new Exposer(this);
        }


        /////////////////////
        // Global Settings //
        /////////////////////

        static ExpInfoExporter()
        {
            // Built once per process and shared by every exporter. Callers only see clones through
            // DefaultExportSettings.
            ExportSettings settings = new ExportSettings();
            settings.includeExpInfo = false;
            settings.includeSummary = true;
            settings.includeGeneralExperimentInfo = true;
            settings.includeSampleInfo = true;
            // includeWizardSettings and includeDevices are left unset, so they keep the bool
            // default of false.
            settings.includeAdministrative = true;
            // Exclude wizard and device info by default
            settings.hideEmptyFields = true;
            settings.useTables = true;
            defaultExportSettings = settings;
        }
        private static ExportSettings defaultExportSettings;

        /// <summary>
        /// True only between Begin and End. Operation.NumBytesWritten uses it to decide whether
        /// progress is meaningful.
        /// </summary>
        protected bool IsOutputting
        {
            get
            {
                return isOutputting;
            }
        }

        protected ExpInfoExposer OurExposer
        {
            get
            {
                return expInfoExposer;
            }
        }

        /// <summary>
        /// Passes straight through to the exposer, which formats the values. Set it before starting
        /// a write so all fields use the same culture.
        /// </summary>
        public System.Globalization.CultureInfo CultureInfo
        {
            get
            {
                return expInfoExposer.CultureInfo;
            }
            set
            {
                expInfoExposer.CultureInfo = value;
            }
        }

        /// <summary>
        /// Common default export settings for all ExpInfoExporters
        /// </summary>
        public static ExportSettings DefaultExportSettings
        {
            get
            {
                // Returns a copy so callers can edit their settings without altering the shared
                // defaults.
                return (ExportSettings)defaultExportSettings.Clone();
            }
        }

        /// <summary>
        /// Sets the settings to be the default export settings that
        /// will be used the next time that an ExpInfo Exporter is
        /// constructed.
        /// </summary>
        /// <param name="settings">The settings to be used</param>
        public static void SetDefaultExportSettings(ExportSettings settings,
                                                    ExpInfoExposer.ExposeOptions options)
        {
            // includeExpInfo, hideEmptyFields and useTables are always copied. Each section flag
            // is copied only when the matching expose option is set, so sections an exposer cannot
            // produce keep their previous default.
            defaultExportSettings.includeExpInfo = settings.includeExpInfo;
            if (options.Summary)
                defaultExportSettings.includeSummary = settings.includeSummary;
            if (options.GeneralExperimentInfo)
                defaultExportSettings.includeGeneralExperimentInfo = settings.includeGeneralExperimentInfo;
            if (options.SampleInfo)
                defaultExportSettings.includeSampleInfo = settings.includeSampleInfo;
            if (options.Administrative)
                defaultExportSettings.includeAdministrative = settings.includeAdministrative;
            if (options.WizardSettings)
                defaultExportSettings.includeWizardSettings = settings.includeWizardSettings;
            if (options.Devices)
                defaultExportSettings.includeDevices = settings.includeDevices;
            defaultExportSettings.hideEmptyFields = settings.hideEmptyFields;
            defaultExportSettings.useTables = settings.useTables;
        }

        /// <summary>
        /// Sets the settings to be the default export settings that
        /// will be used the next time that an ExpInfo Exporter is constructed.
        /// It only saves the settings that the exporter's ExpInfoExposer can use.
        /// </summary>
        public void SetDefaultExportSettings(ExportSettings settings)
        {
            // Uses this exporter's exposer options as the filter for which section flags are
            // saved.
            ExpInfoExposer.ExposeOptions optionsAvailable = this.expInfoExposer.Options;
            SetDefaultExportSettings(settings, optionsAvailable);
        }


        ///////////////
        // Overrides //
        ///////////////
        protected abstract string WrapString(string str);

        /// <summary>
        /// Styled row output. The base version drops both styles and falls back to the plain
        /// abstract overload.
        /// </summary>
        protected virtual void OutputColumns(string[] columnStrings,
                                             FieldStyle labelStyle,
                                             FieldStyle columnStyle)
        {
            OutputColumns(columnStrings);
        }

        /// <summary>
        /// Semicolon-delimited, one per column.
        /// </summary>
        protected abstract void OutputColumns(string[] columnStrings);

        /// <summary>
        /// Component header rows request bold labels and bold-italic cells. They only look
        /// different if a derived class overrides the styled overload.
        /// </summary>
        protected virtual void OutputComponentHeaderColumns(string[] columnStrings)
        {
            OutputColumns(columnStrings, FieldStyle.Bold, FieldStyle.Bold | FieldStyle.Italic);
        }

        protected virtual void OutputSampleHeaderColumns(string[] columnStrings)
        {
            OutputColumns(columnStrings, FieldStyle.Bold, FieldStyle.Bold);
        }


        /// <summary>
        /// Styled field output. The base version drops the style.
        /// </summary>
        protected virtual void OutputField(string label, string text, FieldStyle fieldStyle)
        {
            OutputField(label, text);
        }

        /// <summary>
        /// The exposer turns the raw Value into a label and string. A null result means nothing is
        /// written for the field.
        /// </summary>
        protected virtual void OutputField(string label, Value val)
        {
            ExpInfoExposer.LabeledFieldStrRep strRep = expInfoExposer.GetFieldStringRep(label, val);
            if (strRep != null)
            {
                OutputField(strRep.Label, strRep.String);
            }
        }

        /// <summary>
        /// Unlike the path-only overload, this one uses the caller's label and writes nothing when
        /// the path is absent.
        /// </summary>
        protected virtual void OutputField(DataSet dataset, string path, string label)
        {
            if (!dataset.exists(path))
                return;
            Value val = dataset.getValue(path);
            OutputField(label, val);
        }

        /// <summary>
        /// Label and text both come from the exposer for this path. A null result writes nothing.
        /// </summary>
        protected virtual void OutputField(DataSet dataset, string path)
        {
            ExpInfoExposer.LabeledFieldStrRep fieldStrRep = expInfoExposer.GetFieldStringRep(dataset, path);
            if (fieldStrRep != null)
            {
                OutputField(fieldStrRep.Label, fieldStrRep.String);
            }
        }

        /// <summary>
        /// Semicolon-delimited: Name;Value
        /// </summary>
        protected abstract void OutputField(string label, string text);

        /// <summary>
        /// Output every field in the specified dataset using ToString() for the text.
        /// The name is automatically printed on the left.
        /// </summary>
        protected virtual void OutputDataSetFields(DataSet dataset)
        {
            // Writes one field per entry the exposer yields, in the exposer's order.
            foreach (ExpInfoExposer.LabeledFieldStrRep fieldInfo in
                     expInfoExposer.GetDataSetFields(dataset))
            {
                OutputField(fieldInfo.Label, fieldInfo.String);
            }
        }

        /// <summary>
        /// Any headers, tables, or other decoration
        /// that should go at the top.
        /// </summary>
        protected virtual void OutputHeader()
        {
        }


        /// <summary>
        /// Mixes fixed fields with optional ones. The file name and full path are written only when
        /// a results file was supplied; they are passed through WrapString and styled italic. The
        /// start and end times are read directly, while the administrative fields go through
        /// overloads that tolerate missing or hidden values.
        /// </summary>
        protected virtual void OutputSummary()
        {
            DataSet experimentInfo = resultsData.getDataSet("experimentInfo");

            PrintHeader(LabAssistantResources.GetDefaultString("summary"));
            if (resultsFile != null)
            {
                OutputField(LabAssistantResources.GetDefaultString("name"),
                    WrapString(resultsFile.Name),
                    FieldStyle.Italic);
            }
            OutputField(LabAssistantResources.GetDefaultString("startTime"), experimentInfo.getValue("startTime"));
            OutputField(LabAssistantResources.GetDefaultString("endTime"), experimentInfo.getValue("endTime"));
            // Uses a literal label, while project and subProject take their labels from the
            // exposer.
            OutputField(experimentInfo, "administrative.operator", "Operator");
            OutputField(experimentInfo, "administrative.project");
            OutputField(experimentInfo, "administrative.subProject");
            if (resultsFile != null)
            {
                OutputField(LabAssistantResources.GetDefaultString("resultsFilePath"),
                    WrapString(resultsFile.FullName),
                    FieldStyle.Italic);
            }
        }

        protected virtual void OutputGeneralInfo()
        {
            // Writes the "general" child of experimentInfo as one flat list of fields.
            DataSet experimentInfo = resultsData.getDataSet("experimentInfo");
            PrintHeader(LabAssistantResources.GetDefaultString("generalExperimentInfo"));
            OutputDataSetFields(experimentInfo.getDataSet("general"));
        }

        protected abstract string HardSpace
        {
            get;
        }

        /// <summary>
        /// Used as the separator between nested DataSet names.
        /// </summary>
        private static string ConcatPath(string path, string key)
        {
            if (path.Length == 0) return key;
            else return path + "." + key;
        }

        /// <summary>
        /// Builds one row per distinct field label across all datasets, in first-seen order. Cell 0
        /// holds the label and cell i+1 holds dataset i's string, with blanks where a dataset is
        /// null or lacks the field. Example: A = {x:1, y:2} and B = {y:3, z:4} give the rows
        /// [x,1,""], [y,2,3] and [z,"",4].
        /// </summary>
        protected virtual void OutputTableDataSetFields(DataSet[] datasets)
        {
            List<string[]> columnsText = new List<string[]>();
            Dictionary<string, int> labelToLocInColumn = new Dictionary<string, int>();

            for (int i = 0; i < datasets.Length; ++i)
            {
                DataSet dataset = datasets[i];
                if (dataset != null)
                {
                    foreach (ExpInfoExposer.LabeledFieldStrRep fieldStrRep in
                             expInfoExposer.GetDataSetFields(dataset))
                    {
                        int locInColumn;
                        // Reuses the row of a label already seen, so a label found in several
                        // datasets lands in one row.
                        if (labelToLocInColumn.ContainsKey(fieldStrRep.Label))
                        {
                            locInColumn = labelToLocInColumn[fieldStrRep.Label];
                        }
                        else
                        {
                            // A new row is pre-filled with empty strings, so datasets that never
                            // supply this label still produce a blank cell rather than null.
                            string[] colText = new string[datasets.Length + 1];
                            colText[0] = fieldStrRep.Label;
                            for (int j = 0; j < datasets.Length; ++j)
                            {
                                colText[j + 1] = "";
                            }
                            locInColumn = columnsText.Count;
                            labelToLocInColumn[fieldStrRep.Label] = locInColumn;
                            columnsText.Add(colText);
                        }
                        // A null string leaves the blank cell in place. A repeated label within
                        // one dataset overwrites the earlier value.
                        if (fieldStrRep.String != null)
                        {
                            columnsText[locInColumn][i + 1] = fieldStrRep.String;
                        }
                    }
                }
            }

            // Output as table
            for (int i = 0; i < columnsText.Count; ++i)
            {
                OutputColumns(columnsText[i]);
            }
        }

        /// <summary>
        /// Writes a header row naming the indexed component of each sample, then that component's
        /// fields as table rows. Cell 0 is left blank to line up with the label column.
        /// </summary>
        private void OutputTableComponentInfos(DataSet[] components, string locName, int indexComponent)
        {
            // Extract our strings
            string[] strings = new string[components.Length + 1];
            strings[0] = "";
            for (int i = 0; i < components.Length; ++i)
            {
                DataSet ds = components[i];
                // A sample with fewer components than the longest one gets a null here and shows
                // an empty header cell.
                if (ds == null)
                {
                    strings[i + 1] = "";
                }
                else
                {
                    string sampleName =
                        expInfoExposer.GetPrintNameOfComponent(ds, locName, indexComponent);
                    strings[i + 1] = sampleName;
                }
            }
            OutputComponentHeaderColumns(strings);
            OutputTableDataSetFields(components);
        }

        /// <summary>
        /// Recursive table writer for one nested path across all samples. It writes the fields
        /// found at path, then each vector of component DataSets, then each nested DataSet under a
        /// sub-header by recursing with the extended path.
        /// </summary>
        private void OutputTableSampleInfos(string[] sampleKeys, string path)
        {
            DataSet experimentInfoSamples =
                resultsData.getDataSet("experimentInfo.samples");
            DataSet[] samples = new DataSet[sampleKeys.Length];
            int i;
            for (i = 0; i < sampleKeys.Length; ++i)
            {
                samples[i] = experimentInfoSamples.getDataSet(sampleKeys[i]);
            }
            DataSet[] dataSetValues = new DataSet[sampleKeys.Length];
            bool haveAtLeastOne = false;
            for (i = 0; i < sampleKeys.Length; ++i)
            {
                // The weak lookup combined with an as-cast turns both a missing value and a
                // non-DataSet value into null. Such samples leave blank cells.
                DataSet dataSetValue = samples[i].getValueWeak(path) as DataSet;
                dataSetValues[i] = dataSetValue;
                if (dataSetValue != null) haveAtLeastOne = true;
            }
            // Skips the field table when no sample has a DataSet at this path, so no header-only
            // block is written.
            if (haveAtLeastOne)
            {
                OutputTableDataSetFields(dataSetValues);
            }

            ExpInfoExposer.KeyAndName[] subDataSetVectors =
                expInfoExposer.GetSubDataSetVectors(experimentInfoSamples, sampleKeys, path);
            foreach (ExpInfoExposer.KeyAndName subDataSetVector in subDataSetVectors)
            {   // Print out vectors of values, like shapes.
                VectorValue[] vectorValues = new VectorValue[sampleKeys.Length];
                // Vectors can differ in length per sample, so the longest one fixes the number of
                // component tables. Example: lengths 2 and 3 give three tables, and the first
                // sample's cells in the third table are blank.
                int maxCount = 0;
                for (i = 0; i < sampleKeys.Length; ++i)
                {
                    DataSet dataSetValue = dataSetValues[i];
                    if (dataSetValue != null)
                    {
                        VectorValue vectorValue =
                            dataSetValue.getValueWeak(subDataSetVector.Key) as VectorValue;
                        vectorValues[i] = vectorValue;
                        if (vectorValue != null && vectorValue.Count > maxCount) maxCount = vectorValue.Count;
                    }
                }
                for (int j = 0; j < maxCount; ++j)
                {
                    DataSet[] components = new DataSet[sampleKeys.Length];
                    for (i = 0; i < sampleKeys.Length; ++i)
                    {
                        VectorValue vectorValue = vectorValues[i];
                        // The bounds check and as-cast leave a null for samples whose vector is
                        // shorter, missing, or holds a non-DataSet element.
                        if (vectorValue != null && j < vectorValue.Count)
                        {
                            components[i] = vectorValue[j] as DataSet;
                        }
                    }
                    OutputTableComponentInfos(components, subDataSetVector.LocalizedName, j);
                }
            }

            ExpInfoExposer.KeyAndName[] subDataSets =
                expInfoExposer.GetSubDataSets(experimentInfoSamples,
                                              sampleKeys, path);
            foreach (ExpInfoExposer.KeyAndName subDataSet in subDataSets)
            {  // Print out nested DataSets
                PrintSubDataSetHeader(subDataSet.LocalizedName);
                // Extends the dotted path so the recursive call reads one level deeper in every
                // sample, for example "" then "a" then "a.b".
                string subPath = ConcatPath(path, subDataSet.Key);
                OutputTableSampleInfos(sampleKeys, subPath);
            }
        }

        /// <summary>
        /// Table entry point. It writes a header row of localized sample names, with a blank first
        /// cell over the label column, then recurses from the empty path.
        /// </summary>
        private void OutputTableSampleInfos(string[] keys)
        {
            DataSet experimentInfoSamples =
                resultsData.getDataSet("experimentInfo.samples");
            // Extract our strings
            string[] sampleNames = new string[keys.Length + 1];
            sampleNames[0] = "";
            for (int i = 0; i < keys.Length; ++i)
            {
                string name = experimentInfoSamples.getLocalizedName(keys[i]);
                sampleNames[i + 1] = name;
            }
            OutputSampleHeaderColumns(sampleNames);
            OutputTableSampleInfos(keys, "");
        }

        /// <summary>
        /// Non-table layout for one component: a header built from the vector's localized name and
        /// the index, then the component's fields.
        /// </summary>
        private void OutputComponentInfo(DataSet component,
                                         string locName,
                                         int indexComponent)
        {
            string printName =
                expInfoExposer.GetPrintNameOfComponent(component, locName,
                                                       indexComponent);
            PrintComponentHeader(printName);
            OutputDataSetFields(component);
        }


        /// <summary>
        /// Non-table counterpart of the recursive table writer, for a single sample. It returns
        /// silently when the path does not resolve to a DataSet, which also stops the recursion
        /// below.
        /// </summary>
        private void OutputSampleInfo(string key, string path)
        {
            DataSet experimentInfoSamples =
                resultsData.getDataSet("experimentInfo.samples");
            DataSet sample = experimentInfoSamples.getDataSet(key);
            DataSet pathSample = sample.getValueWeak(path) as DataSet;
            if (pathSample == null)
                return;
            OutputDataSetFields(pathSample);
            // The exposer's vector and sub-DataSet queries take key arrays, so the single key is
            // wrapped in a one-element array.
            string[] keys = { key };
            ExpInfoExposer.KeyAndName[] subDataSetVectors =
                expInfoExposer.GetSubDataSetVectors(experimentInfoSamples, keys, path);
            foreach (ExpInfoExposer.KeyAndName subDataSetVector in subDataSetVectors)
            {   // Print out vectors of values, like shapes.
                VectorValue value = pathSample.getValueWeak(subDataSetVector.Key) as VectorValue;
                if (value != null)
                {
                    for (int i = 0; i < value.Count; ++i)
                    {
                        // A direct cast, so each vector element must be a DataSet or an
                        // InvalidCastException is thrown. Null elements pass the cast and reach
                        // OutputComponentInfo as null.
                        DataSet component = (DataSet)value[i];
                        OutputComponentInfo(component, subDataSetVector.LocalizedName, i);
                    }
                }
            }
            ExpInfoExposer.KeyAndName[] subDataSets =
                expInfoExposer.GetSubDataSets(experimentInfoSamples, keys, path);
            foreach (ExpInfoExposer.KeyAndName subDataSet in subDataSets)
            {  // Print out nested DataSets
                PrintSubDataSetHeader(subDataSet.LocalizedName);
                string subPath = ConcatPath(path, subDataSet.Key);
                OutputSampleInfo(key, subPath);
            }
        }

        /// <summary>
        /// Writes the sample's localized name as a header, then its data from the root path.
        /// </summary>
        private void OutputSampleInfo(string key)
        {
            DataSet experimentInfoSamples =
                resultsData.getDataSet("experimentInfo.samples");
            string sampleName = experimentInfoSamples.getLocalizedName(key);
            PrintSampleHeader(sampleName);
            OutputSampleInfo(key, "");
        }
        protected virtual void OutputSampleInfos(string[] sampleKeys, bool useTables)
        {
            // Empty samples are dropped first. The whole section, headers included, is skipped
            // when nothing remains.
            string[] keys = expInfoExposer.FilterEmptySamples(sampleKeys);
            if (expInfoExposer.AreAllSamplesEmpty(keys)) return;

            if (useTables)
            {
                OutputTableSampleInfos(keys);
            }
            else
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    string key = keys[i];
                    OutputSampleInfo(key);
                }
            }
        }

        /// <summary>
        /// Writes every field of experimentInfo.administrative under a single header.
        /// </summary>
        protected virtual void OutputAdministrative()
        {
            DataSet admin = resultsData.getDataSet("experimentInfo.administrative");
            PrintHeader(LabAssistantResources.GetDefaultString("administrative"));
            OutputDataSetFields(admin);
        }

        protected virtual void OutputWizardSettings()
        {
            PrintHeader(LabAssistantResources.GetDefaultString("wizardSettings"));
        }

        protected virtual void OutputDevices()
        {
            PrintHeader(LabAssistantResources.GetDefaultString("devices"));
        }


        ///////////////////
        // Print Headers //
        ///////////////////
        protected virtual void PrintHeader(string header)
        {
        }

        protected virtual void PrintSampleHeader(string header)
        {
        }

        protected virtual void PrintComponentHeader(string header)
        {
        }

        protected virtual void PrintSubDataSetHeader(string header)
        {
        }


        /////////////////
        // Outer Logic //
        /////////////////
        protected virtual void Begin()
        {
            // Marks the export as in progress so Operation.NumBytesWritten starts consulting the
            // derived byte count. Overrides should call the base versions so this flag stays
            // accurate.
            isOutputting = true;
        }
        protected virtual void End()
        {
            isOutputting = false;
        }


        /// <summary>
        /// Exports based on a single ExportSettings struct.  This is
        /// the only thing that should be called by derived classes to avoid
        /// duplicating copies of the settings (they should modify members of
        /// their own ExportSettings).
        /// </summary>
        protected void OutputAll(ExportSettings settings, string[] sampleKeys)
        {
            // Must be set before any section runs, because every field lookup through the exposer
            // depends on it.
            expInfoExposer.HideEmptyFields = settings.hideEmptyFields;
            Begin();
            // The finally runs End even when a section throws, so IsOutputting is cleared and
            // progress reporting falls back to Undefined.
            try
            {
                OutputHeader();
                // The abort flag is checked only between sections. A section already running
                // finishes before cancellation takes effect.
                if (settings.includeSummary && !shouldAbort) OutputSummary();

                if (settings.includeGeneralExperimentInfo && !shouldAbort) OutputGeneralInfo();

                if (settings.includeSampleInfo && !shouldAbort)
                {
                    // With no sample keys the sample section is skipped entirely, so no empty
                    // header is written.
                    if (sampleKeys.Length != 0)
                    {
                        OutputSampleInfos(sampleKeys, settings.useTables);
                    }
                }
                if (settings.includeAdministrative && !shouldAbort) OutputAdministrative();

                if (settings.includeWizardSettings && !shouldAbort) OutputWizardSettings();

                if (settings.includeDevices && !shouldAbort) OutputDevices();
            }
            finally
            {
                End();
            }
        }


        ///////////////////////
        // Progress Tracking //
        ///////////////////////

        /// <summary>
        /// Abort an in-progress Export.
        /// </summary>
        protected void Abort()
        {
            // Writes a volatile field read by the worker thread in OutputAll, so a Cancel from
            // another thread becomes visible before the next section.
            shouldAbort = true;
        }

        // A derived class could override this to make a cool progress bar indicator.
        protected virtual LongEx NumBytesWritten
        {
            get
            {
                return LongEx.Undefined;
            }
        }


        //////////////////////
        // Data Declaration //
        //////////////////////
        private DataSet resultsData;
        private AbstractFile resultsFile;
        private ExpInfoExposer expInfoExposer;
        private bool isOutputting;
        /// <summary>
        /// Volatile because Cancel sets it from a different thread than the one running OutputAll.
        /// </summary>
        private volatile bool shouldAbort;


        /// <summary>
        /// Adapts the exporter to the ExpInfoExposer base by forwarding its format-specific hooks,
        /// so the field strings it builds use the exporter's wrapping and hard-space conventions.
        /// </summary>
        private class Exposer : ExpInfoExposer
        {
            internal Exposer(ExpInfoExporter owner)
                : base(owner.resultsData)
            {
                this.owner = owner;
            }

            protected override string WrapString(string str)
            {
                return owner.WrapString(str);
            }
            protected override string HardSpace
            {
                get
                {
                    return owner.HardSpace;
                }
            }

            private ExpInfoExporter owner;
        }
    }
}
