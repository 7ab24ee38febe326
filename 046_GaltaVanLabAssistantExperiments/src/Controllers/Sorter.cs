using System;
using System.Collections;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// In-place sorting of arrays by a comparer.
	/// </summary>
	public static class Sorter
	{
		/// <summary>
		/// Sorts the array in place with a bubble sort, which is stable: items that compare equal
		/// keep their order.
		/// </summary>
		public static void bubbleSort(Array array, IComparer comparer)
		{
			for (int n = array.Length - 1; n > 0; n--)
			{
				bool swapped = false;
				for (int i = 0; i < n; i++)
				{
					object a = array.GetValue(i);
					object b = array.GetValue(i + 1);
					if (comparer.Compare(a, b) > 0)
					{
						array.SetValue(b, i);
						array.SetValue(a, i + 1);
						swapped = true;
					}
				}
				if (!swapped)
					return;
			}
		}
	}
}
