namespace GaltaVan.UI.Layouts
{
	/// <summary>Column of a RowLayouter: its share (weight) of the width left over.</summary>
	public class LayoutColumn
	{
		private readonly float stretch;

		public LayoutColumn(float stretch)
		{
			this.stretch = stretch;
		}

		public float Stretch { get { return stretch; } }
	}
}
