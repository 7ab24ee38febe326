/*
 * A factory builds a history representer for each id, and representers return double arrays for
 * inputs and for unit responses.
 */
namespace GaltaVan.LabAssistant.Util.Regulation {
    public interface IHistoryRepFactory {
        IHistoryRepresenter Create(IHistoryId id);
    }
}

namespace GaltaVan.LabAssistant.Util.Regulation {
    public interface IHistoryRepresenter {
        double[] Input(double value);
        double[] CalculateUnitResponse();
    }
}
