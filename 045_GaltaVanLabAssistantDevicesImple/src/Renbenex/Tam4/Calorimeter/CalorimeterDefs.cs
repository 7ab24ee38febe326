using GaltaVan;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
  /// <summary>
  /// Constants for Calorimeter
  /// </summary>
  public class CalorimeterDefs
  {
    // twin chip ad converter constants used in both macro and nano calorimeters
    // terminal board pin 12 = [BIT 64][BIT 128]
    public const double twinAd_hiGain = 10000;
    // terminal board pin 11 = [BIT 32]
    public const double twinAd_adSpan = 5;
    // terminal board pin 13 = [PORTC_USER_0] & pin 11 = [BIT 32]
    public const double twinAd_approxUtoP = 1.1;
    /// <summary>
    /// The macro calorimeter variants use a larger factor than the standard ones, and each Russian
    /// factor is half of its standard counterpart.
    /// </summary>
    public const double twinAd_approxUtoPMacroCalorimeter = 2.5;
    public const double twinAd_approxUtoP_Russian = 0.55;
    public const double twinAd_approxUtoP_RussianMacroCalorimeter = 1.25;
  }
}
