/*
 * An immutable pairing of a numeric resolution with its display label. Equality and hashing use
 * both fields, and ToString returns the label for display.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	/// <summary>
	/// This class describes a resolution of an analog or digital value.
	/// </summary>
	[Serializable]
	public class ChannelResolution
	{
		private double resolution;
		private String name;

		public ChannelResolution(double resolution, String name)
		{
			this.resolution = resolution;
			this.name = name;
		}

		public double getResolution()
		{
			return resolution;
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
			// Requiring the exact same runtime type means a subclass instance never equals a base
			// instance, which keeps Equals symmetric.
			if (obj == null || GetType() != obj.GetType())
				return false;
			ChannelResolution o = (ChannelResolution) obj;
			if (!Object.Equals(resolution, o.resolution))
				return false;
			if (!String.Equals(name, o.name))
				return false;
			return true;
		}

      public override int GetHashCode()
      {
         // Uses the same two fields as Equals, so equal resolutions always produce equal hashes.
         return resolution.GetHashCode() + name.GetHashCode();
      }
	}
}
