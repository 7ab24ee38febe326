/*
 * Declares delegate types for host events, root reference changes, value changes, argument-free
 * callbacks and a boolean value acceptor.
 */
namespace GaltaVan.DataSets
{
	public delegate void DataSetHostEventHandler(object source, DataSetHostEventArgs e);

	internal delegate void NoArgsHandler();

	public delegate void RootReferenceChangedEventHandler(object source, RootReferenceChangedEventArgs e);

	public delegate bool ValueAcceptor(Value value, string path, DataSet root);

	public delegate void ValueChangedEventHandler(object source, ValueChangedEventArgs e);
}
