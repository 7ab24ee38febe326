namespace GaltaVan.UI
{
	/// <summary>Border that a GaltaVan control draws around itself. The callers name each style under several names; the aliases share its value.</summary>
	public enum ControlBorderStyle
	{
		None,
		NoBorder = None,
		FixedSingle,
		Fixed = FixedSingle,
		SingleThin = FixedSingle,
		Solid = FixedSingle,
		BlackSolid = FixedSingle,
		RectangularAll = FixedSingle,
		Solid3DSingle = FixedSingle,
		Flat,
		BoxedFlat = Flat,
		FLAT_DARK = Flat,
		Dark = Flat,
		AxisShaded = Flat,
		MarginFill = Flat,
		Sunken,
		Inset = Sunken,
		Fixed3D = Sunken,
		Etched = Sunken,
		Static = Sunken,
		DropDown = Sunken,
		Raised,
		RaisedOuter = Raised,
		RaisedInner = Raised,
		OutsetDouble = Raised,
		Bordered = Raised
	}
}
