/*
 * Holds a list index and a before/after flag as one value; two instances are equal when both
 * fields match.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
	public class ListViewDestination
	{
		public readonly int Index;
		public readonly bool Before;

		public ListViewDestination(int index, bool before)
		{
			Index = index;
			Before = before;
		}

		public override bool Equals( object obj )
		{
			if (obj == null || obj.GetType() != this.GetType()) return false;
			ListViewDestination x = (ListViewDestination) obj;
			return x.Index == Index && x.Before == Before;
		}

		public override int GetHashCode()
		{
			// Setting Before adds a fixed offset, so index 3 with Before true hashes differently
			// from index 3 with Before false.
			return Index + (Before ? 212323 : 0);
		}
	}
}
