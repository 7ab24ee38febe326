/*
 * Marks whether a flow profile is in a scanning or isothermal phase.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
  public enum FlowProfilePhase
  {
    Scanning,
    Isothermal
  }
}
