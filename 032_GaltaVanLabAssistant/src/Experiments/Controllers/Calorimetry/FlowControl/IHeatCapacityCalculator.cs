/*
 * Turns one HeatCapacityPoint into a double, one data point per call.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
  using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;

  internal interface IHeatCapacityCalculator
  {
    double Evaluate(HeatCapacityPoint datapoint);
  }
}
