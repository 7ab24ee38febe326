using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	/// <summary>
	/// The sides of a grid cell as indexes into <see cref="SimpleCellFormat.borders"/>.
	/// </summary>
	public static class Side
	{
		public const int Top = (int)BorderSide.UP;
		public const int Right = (int)BorderSide.RIGHT;
		public const int Bottom = (int)BorderSide.DOWN;
		public const int Left = (int)BorderSide.LEFT;
	}
}
