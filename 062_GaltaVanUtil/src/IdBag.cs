using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// Hands out unique integer ids from the range [firstId, firstId + nIds) and takes them back
	/// for reuse. Ids are made as needed, so a large range costs nothing up front.
	/// </summary>
	public class IdBag
	{
		private readonly int firstId;
		private readonly int nIds;
		private int nextNew;
		private readonly Stack<int> returned = new Stack<int>();

		public IdBag(int firstId, int nIds)
		{
			this.firstId = firstId;
			this.nIds = nIds;
		}

		/// <summary>
		/// A free id; InvalidOperationException when every id of the range is out.
		/// </summary>
		public int getId()
		{
			lock (this)
			{
				if (returned.Count > 0)
					return returned.Pop();
				if (nextNew >= nIds)
					throw new InvalidOperationException("IdBag: all " + nIds + " ids are in use");
				return firstId + nextNew++;
			}
		}

		public void returnId(int id)
		{
			lock (this)
			{
				returned.Push(id);
			}
		}
	}
}
