/*
 * Declares conversion of an object into a Value using a DataSetSerializer.
 */
namespace GaltaVan.DataSets.Serialization
{
	public interface IDataSetSerializable
	{
		Value ToDataSet(DataSetSerializer serializer);
	}
}
