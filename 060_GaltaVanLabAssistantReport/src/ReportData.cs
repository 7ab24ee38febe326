/*
 * Keeps a report's data objects in list order, reads them from the "dataObjects" vector of a
 * DataSet and writes them back to a new DataSet in that same order.
 */
using System.Collections;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report
{
    public class ReportData
	{
		public ReportData()
		{
		}

		internal ReportData(DataSet reportDataData, NamingContext namingContext)
		{
			this.namingContext = namingContext;
			// Parsing runs inside this naming context on the current thread; the finally block
			// ends it even when a data object fails to parse.
			NamingThreadContext.getThreadContext().beginContext(namingContext);

			try
			{
				VectorValue dataObjectsData = reportDataData.getVector("dataObjects");
				for (int i = 0; i < dataObjectsData.Count; i++)
				{
					DataSet dataObjectData = (DataSet)dataObjectsData[i];
					DataObject dataObject = DataObject.parseDataObject(dataObjectData);
					dataObjects.Add(dataObject);
				}
			}
			finally
			{
				NamingThreadContext.getThreadContext().endContext();
			}
		}

		internal DataSet toDataSet()
		{
			DataSet reportDataData = new DataSet("ReportData");
			VectorValue dataObjectsData = reportDataData.newVector("dataObjects");
			for (int i = 0; i < dataObjects.Count; i++)
			{
				DataObject dataObject = (DataObject)dataObjects[i];
				dataObjectsData.Add(dataObject.toDataSet());
			}
			return reportDataData;
		}

		/// <summary>
		/// Entries are cast to DataObject when read, so only DataObject instances may be added.
		/// </summary>
		public ArrayList dataObjects = new ArrayList();

		private NamingContext namingContext = new NamingContext();
	}

}
