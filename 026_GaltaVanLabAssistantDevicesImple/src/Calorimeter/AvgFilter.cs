namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
  
    /// <summary>Represents an average of inputted values</summary>
    internal class AvgFilter {
        private double sum;
        private int count;
        
        /// <summary>Inputs one look of measured noise</summary>
        internal void Input(double val) {
            sum += val;
            count++;
        }

        /// <summary>Gets the average of the values input since the last read, and starts a new average</summary>
        internal double Average {
            get {
                // With no input since the last read this divides 0 by 0 and gives NaN; reading
                // always restarts the average.
                double res = sum/count;
                sum = 0.0;
                count = 0;
                return res;
            }
        }
    }
}
