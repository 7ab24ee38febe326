/*
 * Declares integer identifiers as constants in a partial class, grouped by name prefix; the values
 * are not consecutive, so turning a number back into a name means testing each constant.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
  public partial class RPCIds {
    public const int PID_TAM2_THERMOSTAT = 5140;
    public const int PID_TAM2_THERMOSTAT_SUPERVISOR = 5142;
    public const int PID_TAM2_CALORIMETER = 5143;
    public const int PID_TAM2_CALORIMETER_SUPERVISOR = 5144;
    public const int PID_TAM2_DEBUG = 5163;
    public const int PID_TAM2_PTMETER = 5169;
    public const int PID_TAM2_MULTICALORIMETER = 5184;
    public const int PID_TAM2_MULTICALORIMETER_SUPERVISOR = 5185;
    public const int PID_TAM2_NANOTEST = 5186;
    public const int PID_TAM2_AUXILIARY = 5376;

    public const int PID_TAM1_MONITOR = 8193;
  }
}
