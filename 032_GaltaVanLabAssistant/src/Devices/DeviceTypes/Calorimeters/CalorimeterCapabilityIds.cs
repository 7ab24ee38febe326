/*
 * Declares fixed calorimeter capability identifiers as static readonly DeviceCapabilityId fields.
 * Each is built once from a constant GUID-format string during type initialization and then shared
 * by every reference to it. The class holds no instance state.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public class CalorimeterCapabilityIds
	{
		/// <summary>
		/// The constructor does nothing; every member is static, so all members are reached through
		/// the type name and an instance adds nothing.
		/// </summary>
		public CalorimeterCapabilityIds()
		{
		}

		/// <summary>
		/// All thirteen strings in this class differ, so no two fields carry the same identifier
		/// text; a new field needs a string of its own.
		/// </summary>
		public static readonly DeviceCapabilityId CalorimeterSignal = new DeviceCapabilityId("{64B86792-B9C3-44f6-8095-E80678E3417B}");

		public static readonly DeviceCapabilityId DefineOffset = new DeviceCapabilityId("{77CBD15B-5F66-44ec-B02A-628CC58B2151}");
		public static readonly DeviceCapabilityId DefineRawHeatFlow = new DeviceCapabilityId("{6B239897-3FC0-4c85-9E6B-14D49DD229BE}");
		public static readonly DeviceCapabilityId DefineDynamicCorrection = new DeviceCapabilityId("{6B4ED980-D4A4-4bd5-9822-2480901C60FF}");
		public static readonly DeviceCapabilityId DefineFeedback = new DeviceCapabilityId("{50B54E2B-952F-4765-9066-6A8612FBB668}");
		public static readonly DeviceCapabilityId DefineNonDifferentialMeasurement = new DeviceCapabilityId("{B2127A91-BBEF-4900-B9C2-90FD93D66E72}");

		// HeaterPulse combines a bunch of chemical reaction device capabilities,
		// and *excludes* a bunch of those we find unpleasant.
		public static readonly DeviceCapabilityId HeaterPulse = new DeviceCapabilityId("{8D814C88-835B-42f5-8C68-A2557128F5EA}");

		public static readonly DeviceCapabilityId HeatFlowGainCalibration = new DeviceCapabilityId("{5ED26A1C-9E83-444f-A759-8D56FC3F50F6}");
		public static readonly DeviceCapabilityId InjectionReceptacle = new DeviceCapabilityId("{3B888D0B-F7C8-4437-84ED-E00098CEA137}");

		// Titration combines a set of the most used chemical reaction capabilities
		public static readonly DeviceCapabilityId Titration = new DeviceCapabilityId("{F3BE1913-200B-484d-B9D3-85AA7BEE39B4}");

		// Capabilities oriented at certain uses of a calorimeter
		public static readonly DeviceCapabilityId Equilibrate = new DeviceCapabilityId("{188CD1A7-A765-45e6-914E-D5FE68781A9E}");
		public static readonly DeviceCapabilityId FeedbackControl = new DeviceCapabilityId("{DC793F88-938C-43da-8AD9-3D54891B8F96}");

		/// <summary>
		/// Static readonly fields cannot be reassigned after type initialization, so these
		/// identifiers stay fixed for the life of the process.
		/// </summary>
		public static readonly DeviceCapabilityId DefaultUnbalanced = new DeviceCapabilityId("{ADA1D5A3-FB50-4bfe-BD28-A8D8EC3B1E41}");
	}
}
