namespace GaltaVan.DataSets
{
	/*=
	interface {public DataSetStreamable}
	{
		datasets.DataSet toDataSet()
	}
	=*/

	public interface DataSetStreamable
	{
		DataSet toDataSet();

	}
}
