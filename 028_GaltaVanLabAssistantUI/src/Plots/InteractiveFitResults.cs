/*
 * Holds the outcome of an interactive fit: a value and error for each named parameter, plus a
 * standard deviation and a degrees-of-freedom count.
 */
namespace GaltaVan.LabAssistant.UI.Plots {
    using GaltaVan.Drawing;
    using GaltaVan.LabAssistant.Analysis;
    using GaltaVan.LabAssistant.Core;
    using System.Diagnostics.CodeAnalysis;
    using GaltaVan.UI.Plots;
    using GaltaVan.UI;
    using GaltaVan.Util;
    using GaltaVan.LabAssistant.UI.Properties;

    public class InteractiveFitResults {

        public class ParameterResults {

            public DoubleEx Value;
            public DoubleEx Error;
            public ParameterResults(DoubleEx val, DoubleEx err) {
                Value = val;
                Error = err;
            }

            public ParameterResults() : base() {
            }

        }

        public class ParameterDictionary {
            System.Collections.Hashtable parameters = new System.Collections.Hashtable();

            public ParameterDictionary() {
            }

            /// <summary>
            /// A missing key gets a new empty ParameterResults, which is stored and returned.
            /// Callers can therefore assign Parameters["C"].Value directly, and reading an unknown
            /// name also adds it.
            /// </summary>
            public ParameterResults this[string key] {
                get {
                    ParameterResults result = (ParameterResults)parameters[key];
                    if (result == null) {
                        result = new ParameterResults();
                        parameters[key] = result;
                    }
                    return result;
                }
            }
        }

        public ParameterDictionary Parameters {
            get {
                return this.parameters;
            }
        }

        private ParameterDictionary parameters = new ParameterDictionary();

        public DoubleEx StdDev;
        public IntEx Ndf;

    }

}
