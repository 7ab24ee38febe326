/*
 * Provides a MassFlowListener whose five callbacks all have empty bodies, so a subclass overrides
 * only the notifications it cares about.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
  public class MassFlowAdapter : MassFlowListener {

    public virtual void onTemperature(double time, float temperature) {
    }

    public virtual void onRH(double time, float rh) {
    }

    public virtual void OnMeasuredFlow(double time, float flow1, float flow2) {
    }

    public virtual void onRampData(double time, float timeLeft) {
    }

    public virtual void onRampEnded(double time, float finalRH) {
    }
  }
}
