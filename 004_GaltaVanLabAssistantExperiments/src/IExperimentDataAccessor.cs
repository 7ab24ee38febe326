/*
 * Contract for adding timed or untimed comments to an experiment and storing values under keys.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments
{
    public interface IExperimentDataAccessor
    {
        void addComment( string comment );
        void addComment( double absTime, string comment );
        VectorValue getComments();

        Value addValue( string key, Value value, string localizedName );
        Value getValue( string key );
    }
}
