using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// How <see cref="Unit.MultiplyUnits"/>, <see cref="Unit.DivideUnits(Unit, Unit, UnitTransform)"/> and
	/// <see cref="Unit.Create(string, UnitTransform)"/> shape their result. Powers that cancel are always
	/// dropped; the flags that name no other change give that plain result.
	/// </summary>
	[Flags]
	public enum UnitTransform
	{
		None = 0,
		NONE = None,
		REDUCE = 1,
		Simplify = REDUCE,
		SimplifyTransform = REDUCE,
		FOLD = 2,
		SIUnitAndPrefix = 4,
		Divide = 8,
		UpDateTransform = 16,
		/// <summary>The result inverted.</summary>
		InvertUnit = 32,
		/// <summary>An offset unit (°C) at a negative power stands as the kelvin: a change per degree.</summary>
		StripNonPositivePowerOffsetUnits = 64
	}
}
