using System;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	#region DataSetRootValue
	/// <summary>
	/// Abstract baseclass for root values that use DataSets as the root instance
	/// </summary>
	[Serializable()]
	public abstract class DataSetRootValue : RootValue
	{
		#region Constructors
		public DataSetRootValue(DataType dataType) : base(dataType)
		{
		}
		#endregion
		#region Properties
		public abstract DataSet RootData
		{
			get;
		}	
		#endregion
	}
	#endregion
}
