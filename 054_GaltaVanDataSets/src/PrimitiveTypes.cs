/*
 * Registers the standard value types with the type manager through each type's static register
 * method. References come first, then scalars, time, data sets and tables, the vector types, and
 * finally Comment, ExternalValue and DocumentRootValue.
 */
using GaltaVan.DataSets;


namespace GaltaVan.DataSets
{
	/// <summary> Class for registering standard Dataset value types.
	/// </summary>
	public class PrimitiveTypes
	{
		/// <summary> Registers the standard Dataset types.
		/// </summary>
		public static void  registerTypes()
		{
			ReferenceValue.registerType();
			RefByIdValue.registerType();
			
			BooleanValue.registerType();
			IntegerValue.registerType();
			LongValue.registerType();
			FloatValue.registerType();
			StringValue.registerType();
			
			TimeValue.registerType();
			
			DataSetType.registerType();
			TableValue.registerType();
			
			VectorValue.registerType();
			IntegerVectorValue.registerType();
			FloatVectorValue.registerType();
			StringVectorValue.registerType();
			BooleanVectorValue.registerType();
			
			Comment.registerType();
			// ExternalValue and DocumentRootValue use the capitalised RegisterType name.
			ExternalValue.RegisterType();
			DocumentRootValue.RegisterType();
		}
	}
}
