namespace GaltaVan.UI
{
	/// <summary>
	/// The states that an ImageElement has an image for; a StateImageIndices holds one image index
	/// for each. The callers name some states in two spellings.
	/// </summary>
	public static class StateImageState
	{
		public const int Normal = 0;
		public const int Selected = 1;
		public const int SELECTED = Selected;
		public const int Hover = 2;
		public const int HOVER = Hover;
		public const int Focused = 3;
		public const int Pushed = 4;
		public const int PUSHED = Pushed;
		public const int PushedSelected = 5;
		public const int HoverSelected = 6;
		public const int HOVER_SELECTED = HoverSelected;
		public const int Disabled = 7;
		public const int DISABLED = Disabled;
		public const int NumStates = 8;

		public static int getNumStates()
		{
			return NumStates;
		}
	}
}
