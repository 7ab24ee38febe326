/*
 * Collects double constants for the bath: scaling for post-detector and Pt readings, Pt polynomial
 * coefficients ptPolynom0 to ptPolynom4, preheater and secondary Pt values, and the regulator's
 * sample rate.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
  /// <summary>
  /// bath related constant definitions
  /// </summary>
  public class BathDefs {
    /// <summary>
    /// These are const, so their values are compiled into every referencing assembly; changing one
    /// means rebuilding those assemblies.
    /// </summary>
    public const double postDetectorRtData_adSpan = 5;
    public const double postDetectorRtData_hiGain = 10000;
    public const double postDetectorApproxSeebeck = 0.05;
    public const double postDetectorApproxTau = 40;

    public const double ptData_adSpan    = 5;
    public const double ptData_gain    = 5;
    public const double ptData_adOffset  =  0.0;
    public const double ptData_rRef = 180;
    public const double ptData_rFullRef = 182.2;
    public const double ptData_r0    = 100;
    /// <summary>
    /// The five coefficients are named by index 0 to 4 and kept as separate constants rather than
    /// an array, so each one can be used in constant expressions.
    /// </summary>
    public const double ptPolynom0 = 1.0;
    public const double ptPolynom1 = 0.0039083;
    public const double ptPolynom2 = -5.775e-7;
    public const double ptPolynom3 = 4.1830100000000005E-10;
    public const double ptPolynom4 = -4.18301E-12;


    public const double preheaterRtData_adOffset = 0.5;
    public const double secPtData_r0 = 100;
    public const double secPtData_rFullRef = 100;

    // sample frequency for regulator execution in Hz
    public const double regulationSampleFrequency = 50.0;

  }
}
