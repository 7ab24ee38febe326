using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// Available Tam-III calorimeter states (only applies to the Tam-III calorimeter).
	/// </summary>
	[Serializable]
	public enum CalorimeterState
	{
		/// <summary>
		/// Calorimeter is usable and all channels of calorimeter are unused.
		/// </summary>
		Normal = 0,

		/// <summary>
		/// Calorimeter is usable but at least one channel of the calorimeter is in
		/// use.
		/// </summary>
		InUse = 1,

		/// <summary>
		/// Calorimeter is usable but at least one channel of the calorimeter is in
		/// use. Channel is now available that can be changed by the user.
		/// </summary>
		InUseAvailable = 2,

		/// <summary>
		/// The cell/reference mounting mechanism is in its un-mounted position.
		/// </summary>
		NotUsable = 3,

		/// <summary>
		/// Calorimeter is not installed.
		/// </summary>
		NotInstalled = 4,

		// The calorimeter selectors' names: usable (or selectable), locked but usable for the
		// wanted access, locked, not usable
		Valid = Normal,
		Selectable = Normal,
		Connected = InUseAvailable,
		Locked = InUse,
		Invalid = NotUsable,
		NotSelectable = NotUsable
	}
}
