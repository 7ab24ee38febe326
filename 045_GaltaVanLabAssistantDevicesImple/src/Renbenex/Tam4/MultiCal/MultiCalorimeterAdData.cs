using GaltaVan.DataSets;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    /// <summary>
    /// The enable flags are stored with the converter calibration for a multi-calorimeter module.
    /// </summary>
    class MultiCalorimeterAdData : VanillaCalorimeterAdData
    {
        public bool hasBeenEnabled = false;
        public bool isEnabled = true;

        public MultiCalorimeterAdData()
        {
        }

        /// <summary>
        /// Only uToP, offset and isEnabled are read from the data set; span and gain are fixed
        /// values.
        /// </summary>
        public MultiCalorimeterAdData(DataSet adDataData)  //e.g., of type calibrationDetectorAdData
        {

            uToP = adDataData.getRawFloat("uToP");
            adSpan = 5.0;
            gain = BoardRevUtil.GetMiniCalADApproxGain(null, null);
            offset = adDataData.getRawFloat("offset");
            // When the key is absent, isEnabled stays true, so older data sets load as enabled.
            if (adDataData.exists("isEnabled"))
                isEnabled = adDataData.getRawBoolean("isEnabled");

            //Once a valid calibration has been set with the flow on, the MultiCal module should always be on.
            //This is just a flag to detect whether a calibration has been made and saved with the correct current flowing.
            //isEnabled will only be set to true once there's been a calibration with hasBeenEnabled=true written to the device.
            if (isEnabled)
                hasBeenEnabled = true;
        }

        /// <summary>
        /// Only the three stored values are written, and the same three are read back by the data
        /// set constructor.
        /// </summary>
        public override void writeDataSet(GaltaVan.DataSets.DataSet datasetOut)
        {
            datasetOut.setFloat("uToP", this.uToP);
            datasetOut.setFloat("offset", this.offset);
            datasetOut.setBoolean("isEnabled", this.isEnabled);
        }

        public override GaltaVan.DataSets.DataSet toDataSet()
        {
            return toDataSet("MultiCalorimeterAdData");
        }

    }
}
