namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// A tab stop of the report, at a position along one axis of the paper; boxes snap to it.
	/// </summary>
	public class Tab : Snappable
	{
		internal double position;

		public Tab(double position)
		{
			this.position = position;
		}

		public double getOrigin()
		{
			return position;
		}
	}
}
