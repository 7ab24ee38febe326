/*
 * A DataType whose values are created by reflection from a .NET type name resolved once at
 * construction; each new value is then added to the hashtables and read from the stream.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	public class FullyQualifiedType : DataType
	{
		protected internal override Value  readValue(DatasetInputStream input, CreationContext context)
		{
			try
			{
				System.Reflection.ConstructorInfo ctor = valueClass.GetConstructor(new System.Type[0]);
				object obj = ctor.Invoke(new object[0]);
				Value val = (Value)obj;
				val.addSelfToHashtables(input,context);
				val.read(input,context);
				return val;
			}
			catch (System.Exception e)
			{
				// If Unexpected.exception returns, the failure surfaces as a
				// DatasetStreamException that names the type.
				Unexpected.exception(e);
			}
			throw new DatasetStreamException("Failed to create value of type " + Name);
		}
		
		private System.Type valueClass;
		
		public FullyQualifiedType(System.String typeName):base(typeName, DataType.CUSTOM)
		{
			try
			{
				this.valueClass = System.Type.GetType(typeName);
			}
			catch (System.Exception e)
			{
				Unexpected.exception(e);
			}
		}
   }
}
