/*
 * Adapts the ampoule calorimetry wizard to STANAG samples. It uses the info collection named
 * "stanagSample", which is the name StanagSampleInfoCollection gives its base, and it supplies no
 * experiment info type. AddSample first lets the base build the sample DataSet. Then, only when
 * the wizard is not customizing and the calorimeter implements ICalibrationRangeInterface, it
 * copies the device's calibration range into that DataSet.
 */
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Stanag
{
	public class StanagWizard: AmpouleWizard
	{
        protected override InfoCollection SampleInfoCollection
        {
            get { return InfoCollectionManager.GetInfoCollection("stanagSample"); }
        }

        protected override string ExperimentInfoType
        {
            get
            {
                return null;
            }
        }

        protected override DataSet AddSample(ExperimentInfo expInfo, DeviceInterface calInterface, InfoCollection sampleInfoCollection)
        {
            DataSet sampleInfo = base.AddSample(expInfo, calInterface, sampleInfoCollection);

            if (!base.IsCustomizing)
            {
                if (calInterface is ICalibrationRangeInterface)
                {
                    ICalibrationRangeInterface calRangeinterface = (ICalibrationRangeInterface)calInterface;
                    // DoubleEx.FromNullable turns the nullable CalibrationRange into the value
                    // setFloat takes. The "calibrationRange" key matches the µW field in
                    // StanagSampleInfoCollection.
                    sampleInfo.setFloat("calibrationRange", DoubleEx.FromNullable(calRangeinterface.CalibrationRange));
                }
            }
            return sampleInfo;
        }
    }
}
