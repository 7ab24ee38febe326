using System;
using System.Reflection;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	#region RootValue
	/// <summary>
	/// A class that wraps a complete file.
	/// </summary>
	[Serializable()]
	public abstract class RootValue : WrappedValue
	{
		#region Registered RootValue types
		private static System.Collections.Specialized.ListDictionary registeredRootValues = new System.Collections.Specialized.ListDictionary();

		/// <summary>
		/// Register a specific root value so that RootValues are created when RootValue.Create is called.
		/// </summary>
		public static void RegisterRootValue(Type rootValueClass, Type rootReferenceClass)
		{
			// The first registration for a reference type wins; later ones are ignored silently.
			if (!registeredRootValues.Contains(rootReferenceClass))
			{
				registeredRootValues[rootReferenceClass] = rootValueClass;
			}
		}

		/// <summary>
		/// Uses reflection to creates a RootValue based on the supplied root reference.
		/// </summary>
		public static RootValue Create(RootReference rootReference)
		{
			Type rootValueClass = (Type) registeredRootValues[rootReference.GetType()];
			// DocumentRootReference falls back to DocumentRootValue when nothing has been
			// registered for it.
			if (rootValueClass == null && rootReference.GetType() == typeof(DocumentRootReference))
				rootValueClass = typeof(DocumentRootValue);
			if (rootValueClass != null)
			{
				// The value class needs a public constructor taking exactly one RootReference, or
				// creation throws NotImplementedException.
				ConstructorInfo constructorInfo = rootValueClass.GetConstructor(new Type[] {typeof(RootReference)});
				if (constructorInfo != null)
					return (RootValue) constructorInfo.Invoke(new Object[] {rootReference});				
			}
			throw new NotImplementedException("Cannot create RootValue for RootReference of type: " + rootReference.GetType());
		}
		#endregion
	
		#region Constructors

		/// <summary>
		/// Constructor that allow inherited class to define their types.
		/// </summary>
		/// <param name="type">The data type of the inherited class.</param>
		protected RootValue(DataType type) : base(type)
		{
		}
		#endregion

		public abstract void Resolve(bool allowUI, bool forceUpdate);
	
		#region Properties
		public abstract RootReference RootReference
		{
			get;
		}

		public abstract String RootName
		{
			get; 
		}	
		#endregion
	}
	#endregion
}
