namespace GaltaVan.Util
{
	/// <summary>How <see cref="Unit.MultiplyUnits"/> and <see cref="Unit.DivideUnits(Unit, Unit, UnitTransform)"/> shape their result.</summary>
	public enum UnitTransform
	{
		/// <summary>The plain product or quotient (powers that cancel are dropped).</summary>
		None,
		SimplifyTransform,
		/// <summary>The result inverted.</summary>
		InvertUnit,
		/// <summary>An offset unit (°C) at power zero or below stands as the kelvin: a change per degree.</summary>
		StripNonPositivePowerOffsetUnits
	}
}
