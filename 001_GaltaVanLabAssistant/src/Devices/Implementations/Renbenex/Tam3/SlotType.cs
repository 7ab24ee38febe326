using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// Enumeration of the slot types available in the Tam-III calorimeter.
	/// </summary>
	[Serializable]
	public enum SlotType
	{
		/// <summary>
		/// A calorimeter slot that doesn't contain a refill-ampoule and refcell.
		/// </summary>
		Blank = 0,

		/// <summary>
		/// A calorimeter slot that contains a 4ml ampoule and refcell.
		/// </summary>
		_4ml = 1,

		/// <summary>
		/// A calorimeter slot that contains a 20ml ampoule and refcell.
		/// </summary>
		_20ml = 2,

		/// <summary>
		/// Macrocalorimeter slot
		/// </summary>
		_Macrocalorimeter = 3,

		/// <summary>
		/// Not supported.
		/// </summary>
		_3x20ml = 4,

		/// <summary>
		/// Not supported.
		/// </summary>
		_6x4ml = 5
	}
}
