/*
 * Holds one experiment's result identity: an id, a name, the headed results and the experiment
 * info, all set once by the constructor and exposed only through read-only properties. The class
 * is marked serializable, and ResultsData unwraps the results dataset from its header on each
 * read.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Experiment results context
    /// </summary>
    [Serializable]
    public class ResultsContext
    {
        private string id;
        private string name;
        /// <summary>
        /// ResultsData returns this header's Value on each get rather than a dataset stored here.
        /// </summary>
        private HeadedValue headedResults;
        private ExperimentInfo expInfo;

        /// <summary>
        /// Internal, so only code in this assembly can create instances; it stores the arguments as
        /// given, without checks.
        /// </summary>
        internal ResultsContext(string id, string name, HeadedValue headedResults, ExperimentInfo expInfo)
        {
            this.id = id;
            this.name = name;
            this.headedResults = headedResults;
            this.expInfo = expInfo;
        }

        /// <summary>
        /// The ID.
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// The Name.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// The results data
        /// </summary>
        public DataSet ResultsData
        {
            get
            {
                return headedResults.Value;
            }
        }

        /// <summary>
        /// The experiment info.
        /// </summary>
        public ExperimentInfo ExperimentInfo
        {
            get
            {
                return expInfo;
            }
        }
    }
}
