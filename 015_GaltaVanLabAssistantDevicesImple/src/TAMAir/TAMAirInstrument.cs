namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    #region TAMAirCalStateBits
    /// <summary>
    /// Flag values, one bit each, so several states can be combined with bitwise OR; None (0) means
    /// no bit is set.
    /// </summary>
    enum TAMAirCalStateBits
    {
        None=0,
        BitPerformingHeaterPulse = 0x0001,
        BitCalibratingGain = 0x0002,
        BitCalibratingHeaterGain = 0x0004,
        BitCalibratingRawDyn = 0x0008,
        BitPassiveActive = 0x0010,
        BitDoingOtherStuff = 0x0020,
        /// <summary>
        /// The highest bit is 0x0100; a new flag needs the next unused power of two, 0x0200.
        /// </summary>
        BitReadonly = 0x0040,
        // The control form also asks for the scanning and enabled states.
        BitScanning = 0x0080,
        BitEnabled = 0x0100,
    }
    #endregion

    #region CalorimeterState
    /// <summary>
    /// Allows the status of the Calorimeter to be defined.
    /// </summary>
    public enum CalorimeterState
    {
        Normal,                     // Normal Setup
        InUse,                      // In Use.
        InUseAvailable,             // In Use - completely available for Readonly.
        NotUsable,                  // Disconnected or Else.
        /// <summary>
        /// Has no comment of its own; it is the last member and the default numbering gives it 4.
        /// </summary>
        NotInstalled
    }
    #endregion

    #region SelectabilityCriterion
    /// <summary>
    /// For classes that wish to declare when they want to be avaiable for selection in Client properites clicks.
    /// </summary>
    public enum SelectabilityCriterion
    {
         /// <summary>
         /// No decision made just return default IsSelectable.
         /// </summary>
        Always,
        /// <summary>
        /// Only when we are not Locked down.
        /// </summary>
        NotLocked,
        /// <summary>
        /// Only closed to edits.
        /// </summary>
        NotWriteLocked
    }
    #endregion
}
