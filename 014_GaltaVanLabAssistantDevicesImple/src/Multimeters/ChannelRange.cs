/*
 * An immutable pairing of a numeric range with its display label, compared by both fields.
 * ToString returns the label, so lists of ranges show their names.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	/// <summary>
	/// This class describes a range for an analog or digital value.
	/// </summary>
	[Serializable]
	public class ChannelRange
	{
		private double range;
		private String name;

		public ChannelRange(double range, String name)
		{
			this.range = range;
			this.name = name;
		}

		public double getRange()
		{
			return range;
		}

		public String getName()
		{
			return name;
		}

		public override String ToString()
		{
			return name;
		}
		
		public override bool Equals(Object obj)
		{
			if (obj == null || obj.GetType() != GetType())
				return false;
			ChannelRange o = (ChannelRange) obj;
			// Object.Equals passes the boxed doubles to Double.Equals, which treats NaN as equal
			// to NaN. So two ranges built as (double.NaN, "Auto") compare equal, where == would
			// not.
			if (!Object.Equals(range, o.range))
				return false;
			if (!String.Equals(name, o.name))
				return false;
			return true;
		}

      public override int GetHashCode()
      {
         // The hash combines the same two fields that Equals compares, so equal ranges hash alike.
         return range.GetHashCode() + name.GetHashCode();
      }
	}
}
