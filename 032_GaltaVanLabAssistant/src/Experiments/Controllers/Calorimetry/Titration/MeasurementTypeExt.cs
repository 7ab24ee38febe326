/*
 * Titration measurement types numbered from 4096, above MeasurementType's values.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
  public enum MeasurementTypeExt
  {
    ModeledCorrection = 4096,
    ModeledFeedback = 4097
  }
}
