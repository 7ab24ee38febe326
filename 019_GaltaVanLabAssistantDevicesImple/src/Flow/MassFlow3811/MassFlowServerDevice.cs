/*
 * Server-side device for a 3811 flow accessory, built on FlowServerDevice and started from its
 * constructor. InitDataSet adds persistent settings for the flow-switch interval and a mode group.
 * TransmitMode and TransmitInitialData read these settings back and push them to the unit through
 * IMassFlowUnit. The mode decides whether the unit runs with two mass-flow indices or a single
 * flow-switch index.
 */
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
	public class MassFlowServerDevice : FlowServerDevice {
		const int DefaultIndexFlowSwitch = 0;
		const int DefaultIndexMassFlow1 = 1;
		const int DefaultIndexMassFlow2 = 2;


		/// <summary>
		/// Construction starts the device at once, so callers make no separate start call.
		/// </summary>
		internal MassFlowServerDevice(IMassFlowUnit unit) : base(unit) {
			Start();
		}

		/// <summary>
		/// The cast relies on unit holding the IMassFlowUnit passed to the constructor.
		/// </summary>
		IMassFlowUnit MassFlowUnit { get { return (IMassFlowUnit)unit; } }

		internal override FlowDeviceImpl CreateDeviceImpl() {
			return new MassFlowDeviceImpl(this);
		}

		protected override string GetGenericName(string hostName) {
			return "3811 Flow Control (#" + unit.ModuleNumber + ") at " + hostName;
		}

		protected override double DefaultNormMassFlow {
			get { return MassFlowDefs.NormMassFlow; }
		}

		/// <summary>
		/// Redoutput 0% is 0V and 100% is 5V.
		/// </summary>
		protected override double NormVoltage {
			get { return MassFlowDefs.NormVoltage; }
		}

		protected override void InitDataSet() {
			// A DataSetException while adding defaults goes to Unexpected.exception and is not
			// rethrown, so values added before it stay in place.
			try {
				base.InitDataSet();

				DataSets.DataSetUtil.addFloatValue(PersistentData, "publicData.flowSwitchInterval", 10.0);

				GaltaVan.DataSets.DataSet mode = DataSets.DataSetUtil.addDataSet(PersistentData, "publicData.mode");
				DataSets.DataSetUtil.addBooleanValue(mode, "useMassflow", true);
				DataSets.DataSetUtil.addIntegerValue(mode, "indexFlowSwitchMassflow", DefaultIndexFlowSwitch);
				DataSets.DataSetUtil.addIntegerValue(mode, "indexDryMassflow", DefaultIndexMassFlow1);
				DataSets.DataSetUtil.addIntegerValue(mode, "indexSaturatedMassflow", DefaultIndexMassFlow2);
			} catch (GaltaVan.DataSets.DataSetException e) {
				GaltaVan.Util.Unexpected.exception(e);
			}
		}

		protected override void TransmitMode() {
			GaltaVan.DataSets.DataSet mode = PersistentData.getDataSet("publicData.mode");
			bool useMassflow = mode.getRawBoolean("useMassflow");
			// With useMassflow true, the dry and saturated indices are sent (defaults 1 and 2);
			// otherwise only the flow-switch index is sent (default 0).
			if (useMassflow) {
				int indexDryMassFlow = mode.getRawInteger("indexDryMassflow");
				int indexSaturatedMassFlow = mode.getRawInteger("indexSaturatedMassflow");
				MassFlowUnit.SetModeMassflow(indexDryMassFlow, indexSaturatedMassFlow);
			} else {
				int indexFlowSwitch = mode.getRawInteger("indexFlowSwitchMassflow");
				MassFlowUnit.SetModeFlowswitch(indexFlowSwitch);
			}
		}
		protected override void TransmitInitialData() {
			base.TransmitInitialData();

			// The interval defaults to 10.0 from InitDataSet and is sent after the base class's
			// initial data.
			double flowSwitchInterval = PersistentData.getRawFloat("publicData.flowSwitchInterval");
			MassFlowUnit.SetFlowswitchInterval(flowSwitchInterval);
		}

		protected override string getProductNameShort() {
			return "FlowControl3811";
		}
	}

	/// <summary>
	/// Constant for this type of accessory.
	/// </summary>
	class MassFlowDefs {
		internal const double NormMassFlow = 5.555555555555556e-05;

		/// <summary>
		/// Redoutput 0% is 0V and 100% is 5V.
		/// </summary>
		internal const double NormVoltage = 5.0;

	}
}
