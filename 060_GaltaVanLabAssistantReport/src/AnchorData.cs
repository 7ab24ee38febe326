/*
 * Wraps a handled name as a report anchor and streams it through a DataSet that keeps it under
 * "name"; subclasses reuse the protected toDataSet overload with their own type name.
 */
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report
{
	public class AnchorData: DataSetStreamable
	{
		private HandledName name;

		public AnchorData(HandledName name)
		{
			this.name = name;
		}
		public AnchorData(string name, NamingContext namingContext ) : this( namingContext.getHandledName( name ) )
        {
		}
		/// <summary>
		/// Resolves the stored name through the thread's naming context, not through a context
		/// passed in.
		/// </summary>
		public AnchorData(DataSet dataset)
		{
			name = NamingThreadContext.getHandledName( dataset.getString( "name" ) );
		}

		public HandledName Key
		{
			get{return name;}
		}
		virtual public DataSet toDataSet()
		{
			return toDataSet( "AnchorData" );
		}
		protected DataSet toDataSet( string typeName )
		{
			DataSet data = new DataSet( typeName );
			data.setString("name", name.getName() );
			return data;
		}
	}
}
