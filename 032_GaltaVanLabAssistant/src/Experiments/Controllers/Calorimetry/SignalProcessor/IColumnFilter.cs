/*
 * Filter that is cleared, updated from paired time and value vectors, then read by index.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.SignalProcessor
{
  using GaltaVan.Util;

  internal interface IColumnFilter
  {
    void Clear();
    void Update(IDoubleVector timeVector, IDoubleVector yVector);
    double this[int index] { get; }
  }
}
