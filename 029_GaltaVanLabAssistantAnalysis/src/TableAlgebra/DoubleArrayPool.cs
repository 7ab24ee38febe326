/*
 * Hands out new double arrays of the requested size and ignores any returned array.
 */
namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
    public class DoubleArrayPool: IDoubleArrayPool
    {
        public void ReturnArray(double[] array)
        {

        }

        public double[] AllocateArray(int size)
        {
            return new double[size];
        }
    }
}
