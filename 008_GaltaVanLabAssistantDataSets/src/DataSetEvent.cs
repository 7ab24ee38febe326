using GaltaVan.Collections;

namespace GaltaVan.LabAssistant.DataSets
{
	public class DataSetEvent :GaltaVan.DataSets.DataSet
	{
        
        public DataSetEvent(double time) {
            // Stores the given time under the "time" member of the data set.
            setTime("time",null,time);
        }

        public DataSetEvent(GaltaVan.Util.AbsTime absTime) : this(absTime.ToDouble()) {

        }
    }
}
