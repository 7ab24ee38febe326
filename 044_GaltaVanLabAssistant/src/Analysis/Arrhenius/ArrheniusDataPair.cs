/*
 * Holds one measured point for the regression: a P0 value and the temperature it belongs to,
 * stored in mutable internal fields.
 */
namespace GaltaVan.LabAssistant.Analysis.Arrhenius {
    /// <summary>
    /// Represents a temperature - p0 data pair
    /// </summary>
    internal class ArrheniusDataPair {
        #region Constructors (1) 

        internal ArrheniusDataPair(double P0, double Temp) {
            this.P0 = P0;
            this.Temp = Temp;
        }

        #endregion Constructors 

        #region Fields (2) 

        internal double P0;
        internal double Temp;

        #endregion Fields 
    }
}
