/*
 * Exposes the current FlowProfileIterator state and a StateChanged event.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
  using System;

  public interface IIteratorStateProvider
  {
    event EventHandler<IteratorStateEventArgs> StateChanged;
    FlowProfileIterator.State CurrentState { get; }
  }
}
