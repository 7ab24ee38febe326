/*
 * Acts as the kinetics entry among the results analysers: RunAnalyser opens a modal kinetics
 * dialog, and the static helpers serve the kinetics code around it. GetParameterName maps fixed
 * parameter keys to rich-text labels. Simulate turns a fit result into a new table that holds a
 * model curve sampled across the signal's range, with its time and Y columns named after the
 * measurement's own table. KineticsModel pairs a model type with a KineticsParameterDictionary,
 * and both clone by building fresh KineticsParameter entries, so an edited copy leaves the source
 * untouched.
 */
using System;

using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.ExperimentCore;
using GaltaVan.LabAssistant.UI;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
    public class KineticsAnalyser : IResultsAnalyser
    {
        #region IResultsAnalyser Members

        public KineticsAnalyser()
        {
        }

        #region Private members

        /// <summary>
        /// Keys are case-sensitive and must match a case label exactly; any other key, such as
        /// "a0", throws ArgumentException instead of returning a fallback label.
        /// </summary>
        internal static RichTextString GetParameterName(string key)
        {
            switch (key)
            {
                case "A0":
                    return RichTextString.FromRtf(@"[A]{\sub 0}");
                case "B0":
                    return RichTextString.FromRtf(@"[B]{\sub 0}");
                case "C0":
                    return RichTextString.FromRtf(@"[C]{\sub 0}");
                case "m":
                    return RichTextString.FromRtf(@"m");
                case "n":
                    return RichTextString.FromRtf(@"n");
                case "a/c":
                    return RichTextString.FromRtf(@"a/c");
                case "b/c":
                    return RichTextString.FromRtf(@"b/c");
                case "k":
                    return RichTextString.FromRtf(@"k");
                case "dH":
                    return RichTextString.FromRtf(@"{\f1 D}H");
                case "P0":
                    return RichTextString.FromRtf(@"P{\sub 0}");
                case "stdDev":
                    return RichTextString.FromRtf(@"Std. dev.");
                case "ndf":
                    return RichTextString.FromRtf("NDF");
                default:
                    throw new ArgumentException("The supplied key is not recognized as a Kinetics parameter key.");
            }
        }

        /// <summary>
        /// Builds the table under a write lock that is held until all columns and the info data set
        /// are filled, so the table is complete before it is returned. The original signal table
        /// supplies only column names, quantity and unit; the Y values come from
        /// KineticsCalculator.CalculateCurve.
        /// </summary>
        internal static TableValue Simulate(KineticsMeasurement measurement, KineticsCalculator.Result result)
        {
            TableValue table = new TableValue();
            using (var _ = table.lockNonRecursive(LockType.WRITE))
            {
                AmpouleAnalysisSignal signal = measurement.Signal;
                TableValue origTv = (TableValue)signal.SignalReference
                    .GetReferencedValue(false);

                string quantity = origTv.getColumnQuantity(signal.YColumn);
                string unit = origTv.getColumnUnit(signal.YColumn);

                IDoubleVector timeCol = table.addTimeColumn
                    (signal.TimeColumn, origTv.getLocalizedName(signal.TimeColumn));
                IDoubleVector HFCol = table.addDoubleColumn
                    (signal.YColumn, origTv.getLocalizedName(signal.YColumn), quantity, unit);

                // The range is split into 1000 equal steps, so a range 500 long gives dt = 0.5. A
                // zero or negative length gives dt <= 0, and the method fails with
                // CalculationFailedException.
                int nSteps = 1000;
                double dt = measurement.Signal.Range.Length / nSteps;

                if (dt <= 0)
                {
                    throw new CalculationFailedException("Invalid range");
                }

                // Curve times are relative to the reaction start. With Range.Min 120 and
                // ReactionStart 100, startRelTime is 20, and the stored absolute times are 100 +
                // 20 + i·dt, beginning at Range.Min.
                double t0 = measurement.Signal.ReactionStart.ToDouble();
                double startRelTime = measurement.Signal.Range.Min - t0;

                IDoubleVector qArr =
                    KineticsCalculator.CalculateCurve(result, startRelTime, dt, nSteps);

                // The row count follows the vector returned by CalculateCurve, so both columns get
                // exactly one entry per computed point.
                for (int i = 0; i < qArr.Count; i++)
                {
                    timeCol.Add(t0 + startRelTime + i*dt);
                    HFCol.Add(qArr[i]);
                }

                // Records the reaction start as the table's time origin, matching the absolute
                // times written above.
                DataSet ds = table.createInfo();
                ds.setTime(DataSets.Info.timeOrigin, t0);
            }
            return table;
        }
        #endregion

        /// <summary>
        /// Both arguments are ignored; the dialog is shown modally and disposed when it closes.
        /// </summary>
        public void RunAnalyser(ResultsDocument results, Value chosenValue)
        {
            using (KineticsAnalysisForm3 form = new KineticsAnalysisForm3())
            {
                BaseUIProvider.ShowDialog(form);
            }
        }

        /// <summary>
        /// Accepts every input without looking at it.
        /// </summary>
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
            get
            {
                return LabAssistantResources.GetDefaultString("ca_kineticsAnalyserDescr");
            }
        }

        public string Name
        {
            get
            {
                return LabAssistantResources.GetDefaultString("ca_kineticsAnalyserName");
            }
        }

        public ResultsAnalyserInput ExpectedInput
        {
            get
            {
                return ResultsAnalyserInput.AmpouleSignal;
            }
        }
        #endregion
    }

    internal class KineticsParameter
    {
        internal DoubleEx Value;
        internal bool Vary;
    }

    /// <summary>
    /// Parameters for kinetics models
    /// </summary>
    internal sealed class KineticsParameterDictionary : ICloneable
    {
        System.Collections.Hashtable parameters
            = new System.Collections.Hashtable();

        /// <summary>
        /// Backed by a Hashtable, so reading a key that was never set returns null instead of
        /// throwing, and setting an existing key replaces its entry.
        /// </summary>
        internal KineticsParameter this[string key]
        {
            get
            {
                return (KineticsParameter)parameters[key];
            }
            set
            {
                parameters[key] = value;
            }
        }

        #region ICloneable Members

        /// <summary>
        /// Each entry is copied into a new KineticsParameter, so changing Vary or reassigning Value
        /// on the clone does not affect the original.
        /// </summary>
        public object Clone()
        {
            KineticsParameterDictionary clone = new KineticsParameterDictionary();
            foreach (string key in parameters.Keys)
            {
                KineticsParameter origPar = parameters[key] as KineticsParameter;
                KineticsParameter currPar = new KineticsParameter();

                currPar.Value = origPar.Value;
                currPar.Vary = origPar.Vary;

                clone.parameters[key] = currPar;
            }

            return clone;
        }

        #endregion
    }

    /// <summary>
    /// Stores the current kinetics model and its parameters
    /// </summary>
    internal sealed class KineticsModel : ICloneable
    {
        KineticsParameterDictionary parameters
            = new KineticsParameterDictionary();
        internal KineticsModelType Type;

        internal KineticsParameterDictionary Parameters
        {
            get { return parameters; }
        }

        #region ICloneable Members

        /// <summary>
        /// Clones the parameter dictionary through its own Clone, so the copy gets fresh parameter
        /// entries, and carries over the model type.
        /// </summary>
        public object Clone()
        {
            return new KineticsModel()
            {
                parameters = (KineticsParameterDictionary)parameters.Clone(),
                Type = Type
            };
        }

        #endregion
    }
}
