/*
 * Implements PeristalticListener with three empty virtual callbacks, so subclasses override only
 * what they handle.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814 {
  public class PeristalticAdapter : PeristalticListener {

    public virtual void onRH(double time, float rh) {
    }

    public virtual void onRampData(double time, float timeLeft) {
    }

    public virtual void onRampEnded(double time, float finalRH) {
    }
  }
}
