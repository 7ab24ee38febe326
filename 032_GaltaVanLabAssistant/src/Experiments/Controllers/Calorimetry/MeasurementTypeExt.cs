/*
 * Extra measurement types numbered from 4096, above MeasurementType's 0 to 3.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
  using GaltaVan.LabAssistant.Devices;
  public enum MeasurementTypeExt 
  {
    ModeledCorrection = 4096,
    ReferenceCorrection = 4097,
  } 
}
