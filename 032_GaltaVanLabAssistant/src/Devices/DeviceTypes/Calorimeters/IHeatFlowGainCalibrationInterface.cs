/*
 * Starts or aborts a heat-flow gain calibration and reports the estimated time left as a nullable
 * span. It also exposes read-only pulse, sample and pause timing and power parameters.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  using System;

  public interface IHeatFlowGainCalibrationInterface
  {
    void StartHeatFlowGainCalibration();
    void AbortHeatFlowGainCalibration();
    TimeSpan? GainCalibrationEstimatedTimeLeft { get; }

    double TimeBeforeSample { get; }
    double SampleDuration { get; }
    double OutputPower { get; }
    double IntegralPulseDuration { get; }
    double IntegralPulsePower { get; }
    double IntegralTrailDuration { get; }
    double PausePulseTillSpecs { get; }
  }
}
