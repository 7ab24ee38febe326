namespace GaltaVan.DataSets
{
	/*=
	interface {public IValueRetriever}
	{
		.datasets.Value value {readaccess getValue}
	}
	=*/
	public interface IValueRetriever
	{
		Value Value {get;}

	}
}
