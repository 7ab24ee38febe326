/*
 * Holds two doubles, named as reciprocal time constants, set once by the constructor; the readonly
 * fields make the struct immutable.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
    public struct ReciprocalTimeConstantPair {
        public readonly double OOTimeConstant1;
        public readonly double OOTimeConstant2;
        
        public ReciprocalTimeConstantPair(double ooTimeConstant1, double ooTimeConstant2) {
            OOTimeConstant1 = ooTimeConstant1;
            OOTimeConstant2 = ooTimeConstant2;
        }
    }
}
