/*
 * Wraps an integer id so it can serve as a hashtable key: equality requires the exact same runtime
 * type and an equal id, and the hash is the id itself.
 */
using System.Net.Sockets;
using System.Diagnostics; // für dbg
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	public class ValueID
	{
		private int id;

		public ValueID(int id)
		{
			this.id = id;
		}

		public int Id { get { return id; } }

		public override bool Equals(object cmp)
		{
			if (cmp == null || cmp.GetType() != this.GetType())
				return false;

			ValueID valueID = (ValueID) cmp;
			return valueID.id == id;
		}

		public override int GetHashCode()
		{
			return id;
		}
	}
}
