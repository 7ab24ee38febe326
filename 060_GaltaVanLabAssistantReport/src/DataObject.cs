/*
 * Stores a report object's name in a DataSet and restores it by resolving the stored string
 * through the thread's naming context. Subclasses pass their own type name to toDataSet, and
 * parseDataObject rebuilds the matching object through the factory.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Report
{
	public class DataObject : DataSetStreamable
	{
		public HandledName name;

		internal DataObject()
		{
		}

		internal DataObject(DataSet objectData)
		{
			name = NamingThreadContext.getHandledName(
				objectData.getString("name"));
		}

		protected DataSet toDataSet(string typeName)
		{
			DataSet objectData = new DataSet(typeName);
			objectData.setString("name", name.getName());
			return objectData;
		}

		public DataSet toDataSet()
		{
			return toDataSet("DataObject");
		}

		public static DataObject parseDataObject(
			DataSet dataObjectData)
		{
			return (DataObject)
				ReportStreamableFactory.create(dataObjectData);
		}
	}
}
