/*
 * Same shape as the flow-control version, but for TemperatureProfileIterator states.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
  using System;

  public interface IIteratorStateProvider
  {
    event EventHandler<IteratorStateEventArgs> StateChanged;
    TemperatureProfileIterator.State CurrentState { get; }
  }
}
