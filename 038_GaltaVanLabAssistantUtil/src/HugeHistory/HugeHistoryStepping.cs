/*
 * Holds two doubles, a time origin and a slot width, set once by the constructor and exposed only
 * through read-only properties.
 */
namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public struct HugeHistoryStepping
	{
		internal double timeOrigin;
		internal double slotWidth;

		public HugeHistoryStepping( double timeOrigin, double slotWidth )
		{
			this.timeOrigin = timeOrigin;
			this.slotWidth = slotWidth;
		}

		public double TimeOrigin
		{
			get
			{
				return timeOrigin;
			}
		}

		public double SlotWidth
		{
			get
			{
				return slotWidth;
			}
		}
	}
}
