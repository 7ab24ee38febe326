namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// MultiCal Calorimeter State Bits
	/// </summary>
	/// <remarks>
	/// State word members of the MultiCal InstrumentState type (bit flag).
	/// </remarks>
	internal enum MultiCalStateBits
	{
		/// <summary>
		/// No bits are set
		/// </summary>
		None = 0x0000,
		/// <summary>
		/// The MultiCal instrument is performing a heater pulse.
		/// </summary>
		BitPerformingHeaterPulse = 0x0001,

		/// <summary>
		/// The MultiCal instrument is calibrating the gain factor, via the labIS Calibration
		/// task.
		/// </summary>
		BitCalibratingGain = 0x0002,

		/// <summary>
		/// The MultiCal instrument is calibrating the heater gain factor, via the
		/// labIS Calibration task.
		/// </summary>
		BitCalibratingHeaterGain = 0x0004,

		/// <summary>
		/// The MultiCal instrument is calibrating the raw dynamic range, via the labIS
		/// Calibration task.
		/// </summary>
		BitCalibratingRawDyn = 0x0008,

		/// <summary>
		/// The MultiCal instrument is doing other kinds of operation that are not
		/// inhibited by the instrument's user interface, e.g. Seebeck or noise
		/// calibration.
		/// </summary>
		BitDoingOtherStuff = 0x0010,

		/// <summary>
		/// The instrument is completely out of control by the user, e.g. the
		/// labAS client has opened a labIS Operation task of state readonly.
		/// </summary>
		BitReadonly = 0x0020
	}
}
