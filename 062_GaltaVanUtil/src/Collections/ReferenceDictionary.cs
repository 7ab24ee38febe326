using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GaltaVan.Util
{
	/// <summary>
	/// A dictionary that tells keys apart by reference: two distinct key objects are two keys even
	/// when they are Equal, and a key's own GetHashCode is never called.
	/// </summary>
	[Serializable]
	public class ReferenceDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TKey : class
	{
		public ReferenceDictionary() : base(ReferenceComparer<TKey>.Instance)
		{
		}

		public ReferenceDictionary(int capacity) : base(capacity, ReferenceComparer<TKey>.Instance)
		{
		}

		protected ReferenceDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>Compares by reference identity; used by the reference-keyed collections.</summary>
	[Serializable]
	public sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
	{
		internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

		public static ReferenceComparer<T> Comparer
		{
			get { return Instance; }
		}

		public bool Equals(T x, T y)
		{
			return ReferenceEquals(x, y);
		}

		public int GetHashCode(T obj)
		{
			return RuntimeHelpers.GetHashCode(obj);
		}
	}
}
