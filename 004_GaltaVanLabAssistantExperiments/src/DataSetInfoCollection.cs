/*
 * Wraps a data set as an info collection, handing the base a clone of it and the name stored under
 * "collectionName" in that data set's info.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;


namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Summary description for DataSetInfoCollection.
    /// </summary>
    [Serializable]
    internal class DataSetInfoCollection : InfoCollection
    {
        /// <summary>
        /// data must not be null, and getInfo must return an info, since both are dereferenced
        /// before the base constructor runs.
        /// </summary>
        internal DataSetInfoCollection(DataSet data)
            : base((DataSet) data.Clone(), data.getInfo().getString("collectionName"))
        {
        }

        protected DataSetInfoCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
