/*
 * Stateful filter that is fed values by relative or absolute time, read with Get, shifted and
 * reset.
 */
namespace GaltaVan.LabAssistant.Util.Filter {
    public interface Filter {
        double filter(double value, double deltaTime);
        double filterAbsolute(double value, double absoluteTime);
        void shift(double delta);
        double Get();
        void resetFilter();
    }
}
