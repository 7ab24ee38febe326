/*
 * Exposes a functional double column whose value at each index is read unchanged from the source
 * vector; the constructors only forward to TableSourceFunctionalColumn, and cloning goes through
 * the protected copy constructor.
 */
namespace GaltaVan.DataSets
{
	using System;
	
	/// <summary> Implements an identity double column</summary>
	public class IdentityDoubleColumn:TableSourceFunctionalColumn
	{
		public IdentityDoubleColumn(TableValue source, String columnName):base(source, columnName)
		{
		}
		
		public IdentityDoubleColumn(DataSet data):base(data)
		{
		}
		
		protected IdentityDoubleColumn(IdentityDoubleColumn src):base(src)
		{
		}

        protected override double this[int index]
		{
			get
			{
				return getSourceVector()[index];
			}
		}
		
		protected override FunctionalColumn cloneMe()
		{
			try
			{
				return new IdentityDoubleColumn(this);
			}
			catch (DataSetException ex)
			{
				GaltaVan.Util.Unexpected.exception(ex);
				return null;
			}
		}
	}
}
