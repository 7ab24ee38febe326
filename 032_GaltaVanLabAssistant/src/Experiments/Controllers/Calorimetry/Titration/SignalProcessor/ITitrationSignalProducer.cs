/*
 * Evaluates P over a time interval, or returns the full ranged evaluation for that interval.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor
{
  public interface ITitrationSignalProducer
  {
    double EvaluateP(double fromTime, double tillTime);
    RangedFunctionEvaluation EvaluateRange(double fromTime, double tillTime);
  }
}
