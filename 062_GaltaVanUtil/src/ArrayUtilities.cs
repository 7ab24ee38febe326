using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GaltaVan.Util
{
	/// <summary>
	/// Array helpers that never change the array they are given: adding, inserting and removing
	/// return a new array (of the given array's own element type), in the order of the original.
	/// Where a method takes <c>identity</c>, true compares elements by reference, false by Equals
	/// (the forms without it compare by Equals).
	/// </summary>
	public static class ArrayUtilities
	{
		private static T[] Create<T>(T[] like, int length)
		{
			return like == null ? new T[length] : (T[])Array.CreateInstance(like.GetType().GetElementType(), length);
		}

		/// <summary>A new array: <paramref name="array"/> (null counts as empty) with <paramref name="value"/> at its end.</summary>
		public static T[] Add<T>(T[] array, T value)
		{
			int length = array == null ? 0 : array.Length;
			T[] result = Create(array, length + 1);
			if (length > 0)
				Array.Copy(array, result, length);
			result[length] = value;
			return result;
		}

		/// <summary>A new array: the elements of <paramref name="first"/> followed by those of <paramref name="second"/>.</summary>
		public static T[] AddRange<T>(T[] first, T[] second)
		{
			int length1 = first == null ? 0 : first.Length, length2 = second == null ? 0 : second.Length;
			T[] result = Create(first ?? second, length1 + length2);
			if (length1 > 0)
				Array.Copy(first, result, length1);
			if (length2 > 0)
				Array.Copy(second, 0, result, length1, length2);
			return result;
		}

		/// <summary>A new array: <paramref name="array"/> with <paramref name="value"/> at <paramref name="index"/> (0 to the length).</summary>
		public static T[] Insert<T>(T value, int index, T[] array)
		{
			int length = array == null ? 0 : array.Length;
			if (index < 0 || index > length)
				throw new ArgumentOutOfRangeException("index");
			T[] result = Create(array, length + 1);
			if (index > 0)
				Array.Copy(array, result, index);
			result[index] = value;
			if (index < length)
				Array.Copy(array, index, result, index + 1, length - index);
			return result;
		}

		/// <summary>A new array: <paramref name="array"/> without the element at <paramref name="index"/>.</summary>
		public static T[] RemoveAt<T>(T[] array, int index)
		{
			if (index < 0 || index >= array.Length)
				throw new ArgumentOutOfRangeException("index");
			T[] result = Create(array, array.Length - 1);
			Array.Copy(array, result, index);
			Array.Copy(array, index + 1, result, index, array.Length - index - 1);
			return result;
		}

		/// <summary>A new array without the first element equal to <paramref name="value"/>; the array itself when none is.</summary>
		public static T[] Remove<T>(T[] array, T value)
		{
			return Remove(array, value, false);
		}

		public static T[] Remove<T>(T[] array, T value, bool identity)
		{
			int index = IndexOf(array, value, identity);
			return index < 0 ? array : RemoveAt(array, index);
		}

		/// <summary>The index of the first element equal to <paramref name="value"/>; -1 if none is (or the array is null).</summary>
		public static int IndexOf<T>(T[] array, T value)
		{
			return IndexOf(array, value, false);
		}

		public static int IndexOf<T>(T[] array, T value, bool identity)
		{
			if (array == null)
				return -1;
			for (int i = 0; i < array.Length; i++)
			{
				object element = array[i];
				if (identity ? ReferenceEquals(element, value) : Equals(element, value))
					return i;
			}
			return -1;
		}

		public static bool Contains<T>(T[] array, T value)
		{
			return IndexOf(array, value, false) >= 0;
		}

		public static bool Contains<T>(T[] array, T value, bool identity)
		{
			return IndexOf(array, value, identity) >= 0;
		}

		/// <summary>The elements of <paramref name="collection"/> in a new array of <paramref name="elementType"/>.</summary>
		public static Array toArray(ICollection collection, Type elementType)
		{
			Array result = Array.CreateInstance(elementType, collection.Count);
			collection.CopyTo(result, 0);
			return result;
		}

		public static T[] ToArray<T>(IEnumerable<T> items)
		{
			return new List<T>(items).ToArray();
		}

		public static ArrayList toArrayList(ICollection collection)
		{
			return new ArrayList(collection);
		}

		/// <summary>A read-only copy of <paramref name="items"/>: later changes to them do not show in it; none for null.</summary>
		public static ReadOnlyCollection<T> AsReadOnly<T>(IEnumerable<T> items)
		{
			return new ReadOnlyCollection<T>(items == null ? new T[0] : ToArray(items));
		}
	}
}
