/*
 * Boolean column that returns each row of its source vector unchanged, and clones itself through
 * its protected copy constructor.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.DataSets
{
	public class IdentityBooleanColumn:TableSourceBooleanColumn
	{
		public IdentityBooleanColumn(TableValue source,String columnName):base(source,columnName){}
		public IdentityBooleanColumn(TableValue source):base(source){}
		public IdentityBooleanColumn(DataSet data):base(data){}
		protected IdentityBooleanColumn(IdentityBooleanColumn src):base(src){}
		
		protected internal override bool this[int index]{
			// Rows map one to one onto the source vector, with no transformation.
			get{return this.getSourceVector()[index];}
		}
		
		protected override FunctionalColumn cloneMe()
		{
			try
			{
				return new IdentityBooleanColumn(this);
			}
			catch(DataSetException e)
			{
				// A DataSetException from copying is reported as unexpected, and cloneMe then
				// yields null.
				Unexpected.exception(e);
				return null;
			}
		}
	}
}
