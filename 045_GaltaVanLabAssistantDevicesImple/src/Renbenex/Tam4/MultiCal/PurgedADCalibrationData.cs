namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    using GaltaVan.DataSets;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

    /// <summary>
    /// Holds private clones of a converter's public and private hardware data sets, so later
    /// changes by the caller do not reach them.
    /// </summary>
    public class PurgedADCalibrationData
    {
        // the public data are represented this way for efficiency and typed convenience
        private DataSet m_publicHardwareData;

        private DataSet m_privateHardwareData;


        /// <summary>
        /// Sets the data.
        ///
        /// DataSet objects are cloned in the constructor, so the object will
        /// not be affected by alterations to those data sets. Fields in the
        /// returned true form may share memory with the actual calibration
        /// data with in the object, though, so don't alter the fields of
        /// public/privateHardwareData copies.
        /// </summary>
        public PurgedADCalibrationData(DataSet publicHardwareData, DataSet privateHardwareData)
        {
            // Both arguments must be non-null; Clone is called on them directly.
            m_publicHardwareData = (DataSet)publicHardwareData.Clone();

            m_privateHardwareData = (DataSet)privateHardwareData.Clone();
        }


        /// <summary>
        /// Get the public data in its true form. Note that fields in the returned true form may
        /// share memory with the actual calibration data with in the object, so do NOT change
        /// anything in the returned object.
        /// </summary>
        public DataSet PublicHardwareData
        {
            get
            {
                // Every read returns a new clone, so repeated reads cost a copy each time, and
                // changing the result does not change the stored data.
                return (DataSet)m_publicHardwareData.Clone();
            }
        }


        /// <summary>
        /// Get the private data in its true form. Note that fields in the returned true form may
        /// share memory with the actual calibration data with in the object, so do NOT change
        /// anything in the returned object.
        /// </summary>
        public DataSet PrivateHardwareData
        {
            get
            {
                return (DataSet)m_privateHardwareData.Clone();
            }
        }
    }
}
