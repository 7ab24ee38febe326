using GaltaVan.Serialization;

namespace GaltaVan.DataSets.Serialization
{
	/*=
	interface {public IDataSetDeserializable}
	{
		void initFromDataSet(.datasets.serialization.DataSetDeserializer deserializer, datasets.Value data, util.serialization.SerializableVersion version)
	}
	=*/

	public interface IDataSetDeserializable
	{
		/// <summary>
		/// The version tells the object which layout of the data to expect.
		/// </summary>
		void InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version);
	}
}
