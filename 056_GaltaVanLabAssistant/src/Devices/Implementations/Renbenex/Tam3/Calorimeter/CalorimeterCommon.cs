/*
 * Defines three families of integer codes by prefix: CHS channels, MT measurement types and RM
 * regulation modes. Each family restarts at 0, so a bare value only has meaning alongside its
 * family.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
  public class CalorimeterCommon {
    public const int CHS_A = 0;
    public const int CHS_B = 1;
    public const int CHS_EXTERNAL = 2;
    // base cal measurment types
    public const int MT_RAW = 0;
    public const int MT_CORRECTED = 1;
    public const int MT_TITRATION_FEEDBACK = 2;
    public const int MT_SLOW_FEEDBACK = 3;
    /// <summary>
    /// Measurement type 4 is not defined; the codes jump from 3 to 5.
    /// </summary>
    public const int MT_PLAIN_FEEDBACK = 5;

    public const int RM_LINEAR = 0;
    public const int RM_POWER = 1;
    public const int RM_EXPONENTIAL = 2;
    public const int RM_ADAPTIVE = 3;
    public const int RM_MAX_ADAPTIVE = 4;
    public const int RM_LAPLACE = 5;
    public const int RM_CONVOLUTION = 6;

    public const int RM_OVERRIDE = 7;
    public const int RM_DA_OVERRIDE = 8;

  }
}
