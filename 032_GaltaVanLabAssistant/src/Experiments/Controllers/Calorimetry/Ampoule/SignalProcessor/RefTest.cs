/*
 * Declares an empty class that has only a parameterless constructor.
 */
using GaltaVan.DataSets;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
    public class RefTest
    {
        public RefTest()
        { }
    }
}
