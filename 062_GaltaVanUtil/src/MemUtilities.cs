using System;

namespace GaltaVan.Util
{
	/// <summary>Array helpers: growing and copying arrays.</summary>
	public static class MemUtilities
	{
		/// <summary>A new array of <paramref name="length"/> elements holding the first elements of <paramref name="array"/>.</summary>
		public static T[] realloc<T>(T[] array, int length)
		{
			T[] result = new T[length];
			if (array != null)
				Array.Copy(array, result, Math.Min(array.Length, length));
			return result;
		}

		/// <summary>The array grown to twice its length (at least 4 elements).</summary>
		public static T[] realloc<T>(T[] array)
		{
			return realloc(array, Math.Max(4, array == null ? 0 : 2 * array.Length));
		}

		public static T[] copy<T>(T[] array)
		{
			return array == null ? null : (T[])array.Clone();
		}
	}
}
