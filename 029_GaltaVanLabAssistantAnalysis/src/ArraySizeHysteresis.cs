/*
 * Returns an array at least as long as required, reusing the given one unless it is too small or
 * over three times too large.
 */
namespace GaltaVan.LabAssistant.Analysis {
  public class ArraySizeHysteresis {
    public static double[] EnsureSize(double[] array, int requiredSize) {
      if (array == null) {
        return new double[requiredSize];
      }else if (requiredSize > array.Length) {
        return new double[requiredSize * 5 / 4 + 20];
      } else if (requiredSize * 3 < array.Length) {
        return new double[requiredSize];
      } else {
        return array;
      }
    }


  }
}
