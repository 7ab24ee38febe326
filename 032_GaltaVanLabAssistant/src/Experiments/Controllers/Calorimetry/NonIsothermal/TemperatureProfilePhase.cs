/*
 * Marks whether a temperature profile is scanning or isothermal.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
  public enum TemperatureProfilePhase
  {
    Scanning,
    Isothermal
  }
}
