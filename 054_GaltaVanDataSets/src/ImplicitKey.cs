/*
 * Holds a public type string and name string; the parameterless constructor leaves both null.
 */
namespace GaltaVan.DataSets
{
	using System;
	
	/// <summary> Utility class</summary>
	public class ImplicitKey
	{
		public System.String type;
		public System.String name;
		
		public ImplicitKey()
		{
		}
		
		public ImplicitKey(System.String type, System.String name)
		{
			this.type = type;
			this.name = name;
		}
	}
}
