/*
 * Offers a STANAG 4582 compliance analyser that opens a StanagForm dialog, together with data
 * holders for propellant and measurement details. SignalAndInfo.Create pulls the sample
 * description for an ampoule analysis signal out of the results dataset. It maps the signal path
 * to a sample key, reads the sample's fields, converts the manufacture date and flattens the
 * components into a text block. PropellantData groups one PropellantInfo with a list of
 * PropellantMeasurement entries, each of which pairs a signal with its test conditions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Report;

namespace GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582
{
    class StanagAnalyser : IResultsAnalyser
    {
        public StanagAnalyser()
        {
        }

        public void RunAnalyser(ResultsDocument results, Value chosenValue)
        {
            // Any exception from the dialog is caught and dropped, with no message or log.
            try
            {
                // The using block disposes the form once the modal dialog has returned.
                using (StanagForm form = new StanagForm())
                {
                    BaseUIProvider.ShowDialog(form);

                    ReportDocument[] reports = null;                    

                    if (reports != null)
                    {
                        for (int i = 0; i < reports.Length; i++)
                        {
                            BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(reports[i]));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        public bool CanUseInput(ResultsDocument results, Value chosenValue)
        {
            return true;
        }
        public AnalysisData RefineResults(AnalysisData results)
        {
            return null;
        }


        public string Description
        {
            get { return LabAssistantResources.GetDefaultString("sc_stanag4582AnalyserDescr"); }
        }
        public string Name
        {
            get { return LabAssistantResources.GetDefaultString("sc_stanag4582AnalyserName"); }
        }

        /// <summary>
        /// Asks for a results file as input, while CanUseInput still accepts anything.
        /// </summary>
        public ResultsAnalyserInput ExpectedInput
        {
            get { return ResultsAnalyserInput.File; }
        }
    }

    /// <summary>
    /// Free-form laboratory, test and propellant details. The dates are nullable, so an unknown
    /// date stays null instead of taking a default value.
    /// </summary>
    class PropellantInfo
    {
        internal string Laboratory;
        internal DateTime? DateForm;
        internal DateTime? DateTestStart;
        internal DateTime? DateTestEnd;
        internal string PointOfContact;
        internal string TypeOfCalorimeter;
        internal string SamplePreparation;
        internal string MoistureContent;

        internal string PropellantType;
        internal string Identification;
        internal string Manufacturer;
        internal string BatchName;
        internal DateTime? DateManufacture;
        internal string Composition;
        internal string Comments;
    }

    /// <summary>
    /// Pairs a signal with descriptive fields of its sample. All fields are readonly and set once
    /// by the constructor, so a changed value needs a new instance from Create.
    /// </summary>
    class SignalAndInfo
    {
        internal readonly string SampleName;
        internal readonly string PropellantType;
        internal readonly string Identification;
        internal readonly string Manufacturer;
        internal readonly string LotBatchConsignmentNo;
        internal readonly DateTime? DateManufacture;
        internal readonly string Composition;
        internal readonly AmpouleAnalysisSignal Signal;

        internal SignalAndInfo(string sampleName, string propellantType, string identification,
            string manufacturer, string lotBatchConsignmentNo, DateTime? dateManufacture, string composition,
            AmpouleAnalysisSignal signal)
        {
            SampleName = sampleName;
            PropellantType = propellantType;
            Identification = identification;
            Manufacturer = manufacturer;
            LotBatchConsignmentNo = lotBatchConsignmentNo;
            DateManufacture = dateManufacture;
            Composition = composition;
            Signal = signal;
        }

        /// <summary>
        /// Null-tolerant accessor: a null entry gives a null signal instead of throwing.
        /// </summary>
        internal static AmpouleAnalysisSignal GetSignal(SignalAndInfo signalAndInfo)
        {
            if (signalAndInfo == null)
                return null;
            return signalAndInfo.Signal;
        }

        /// <summary>
        /// Returns null for a path the dataset does not define, so a missing field reads as null
        /// and never reaches getString.
        /// </summary>
        private static string GetStringWeak(GaltaVan.DataSets.DataSet dataset, string path)
        {
            if (!dataset.isDefined(path))
                return null;
            return dataset.getString(path);
        }

        /// <summary>
        /// Looks up the sample that owns the signal's path. If no sample key is found, every
        /// descriptive field stays null, but the signal is still kept in the result.
        /// </summary>
        internal static SignalAndInfo Create(AmpouleAnalysisSignal signal, DataSet resultsData)
        {
            string signalPath = signal.SignalReference.Path;
            string sampleKey = ResultsDataSetHelper.GetSampleKeyFromSignal(resultsData,
                signalPath);
            string sampleName = null;
            string propellantType = null;
            string identification = null;
            string manufacturer = null;
            string lotBatchConsignmentNo = null;
            DateTime? dateManufacture = null;
            String composition = null;

            if (sampleKey != null)
            {
                DataSet sample = ResultsDataSetHelper.GetSampleData(resultsData, sampleKey);
                sampleName = GetStringWeak(sample, "name");
                propellantType = GetStringWeak(sample, "propellantType");
                identification = GetStringWeak(sample, "identification");
                manufacturer = GetStringWeak(sample, "manufacturer");
                lotBatchConsignmentNo = GetStringWeak(sample, "lotBatchConsignmentNo");

                // The stored time is a double and is converted through AbsTime to a DateTime; a
                // defined but null time leaves the date null.
                if (sample.isDefined("dateManufacture"))
                {
                    GaltaVan.Util.CDouble doubleManufacture = sample.getTime("dateManufacture");
                    if (doubleManufacture != null)
                    {
                        dateManufacture = GaltaVan.Util.AbsTime.FromDouble(doubleManufacture.doubleValue()).ToDateTime();
                    }
                }

                // Builds one line per named component, joined by CRLF, and skips any component
                // without a name. For component A with percent 60 and component B with no percent,
                // the text is the formatted 60 followed by "% - A", a line break, then "B".
                if (sample.isDefined("components"))
                {
                    VectorValue vector = sample.getVector("components");

                    System.Text.StringBuilder builder = new System.Text.StringBuilder();

                    for (int vectorIndex = 0; vectorIndex < vector.Count; vectorIndex++)
                    {
                        // Each vector element must be a DataSet, otherwise the cast throws.
                        DataSet component = (DataSet)vector[vectorIndex];
                        String componentName = GetStringWeak(component, "name");
                        if (componentName != null)
                        {
                            Double? componentMass = null;
                            if (component.isDefined("percent"))
                            {
                                componentMass = component.GetFloat("percent").ToNullable();
                            }
                            if (builder.Length > 0)
                                builder.Append("\r\n");

                            if (componentMass.HasValue)
                                builder.Append(global::GaltaVan.Util.DoubleUtilities.toString((double)componentMass) + "% - ");

                            builder.Append(componentName);
                        }
                    }

                    // With no named components, composition stays null rather than an empty
                    // string.
                    if (builder.Length > 0)
                        composition = builder.ToString();
                }
            }

            return new SignalAndInfo(sampleName, propellantType, identification, manufacturer,
                lotBatchConsignmentNo, dateManufacture, composition, signal);
        }

        /// <summary>
        /// Uses the whole root dataset as the results data, fetched with the empty path from the
        /// signal's root reference. That value must be a DataSet for the cast to succeed.
        /// </summary>
        internal static SignalAndInfo Create(AmpouleAnalysisSignal signal)
        {
            return SignalAndInfo.Create(signal, (DataSet)
                signal.SignalReference.RootValue.RootReference.GetValue(""));
        }
    }

    /// <summary>
    /// One measurement: a signal with its test conditions, nullable so that unknown numbers stay
    /// null.
    /// </summary>
    class PropellantMeasurement
    {
        internal AmpouleAnalysisSignal Signal;
        internal double? Temperature;
        internal String VesselMaterial;
        internal double? VesselVolume;
        internal double? SampleWeight;
        internal double? CalibrationRange;
    }

    class PropellantData
    {
        /// <summary>
        /// Starts empty, so callers can add measurements without a null check.
        /// </summary>
        internal List<PropellantMeasurement> Measurements = new List<PropellantMeasurement>();
        internal PropellantInfo Info;

        internal PropellantData(PropellantInfo info)
        {
            Info = info;
        }
    }
}
