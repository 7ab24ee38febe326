/*
 * Holds an absolute time and an array of coefficients, one per source, readable by index through
 * GetCoeff or the indexer; Count is the array length.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
public class AssembledSources {
    public readonly AbsTime Time;
    internal readonly double[] Coeffs;

    public AssembledSources(AbsTime time,double[] coeffs) {
        Time = time;
        Coeffs = coeffs;
    }

    public int Count {
        get {
            return Coeffs.Length;
        }
    }
    public double GetCoeff(int index) {
        return Coeffs[index];
    }
    public double this[int index] {
        get {
            return Coeffs[index];
        }
    }
}
}
