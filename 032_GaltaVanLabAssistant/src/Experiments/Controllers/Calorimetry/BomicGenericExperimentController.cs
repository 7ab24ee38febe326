using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// Generic Experiment Controller Plugin for a Bomic calorimeter.
	/// </summary>
	public class BomicGenericExperimentController : GenericExperimentController
	{
		public BomicGenericExperimentController() : base()
		{
			SetAllowAddSamples(true);
			SetAllowExperimentStartChange(true);
		}

		protected override InfoCollection GeneralInfoCollection
		{
			get
			{
				// for user flexibility, we dont force use of a bomicSample info collection
				return InfoCollectionManager.GetInfoCollection(typeof(SimpleCalorimeterGeneralInfoCollection));
			}
		}

		protected internal override void InitNew(DataSet defaultData, DeviceInterface[] startupInterfaces, bool isCustomizing)
		{
			base.InitNew(defaultData, startupInterfaces, isCustomizing);

			DataSet selectorDataSet = DataSetUtil.addDataSet(ControllerData, "deviceSelectorData");
			DataSet calorimeterDevSet = DataSetUtil.addDataSet(selectorDataSet, "calorimeter");

			// ... set up a custom experiment info collection for the device selector
			InfoCollection infoCollection = InfoCollectionManager.GetInfoCollection("bomicSample");
			// The "bomicSample" collection applies only to the calorimeter device selector, while
			// general info keeps the simple collection.
			calorimeterDevSet.replaceValue(infoCollection.ToDataSet(), "sampleInfoCollection");
			// Stores the lock mode as 2 under "wantedLock" in the calorimeter selector data.
			calorimeterDevSet.setInteger("wantedLock", 2);
		}
	}
}
