/*
 * Caches R2Eval points by index. Coordinate and value are interleaved as pairs in one double
 * array, and a valid bit and a connect-with-next bit sit in one flag byte per index. TryGet
 * returns null for indices that are unstored or beyond capacity.
 */
namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	public class R2Cache
	{
    const int BitValid = 1;
    const int BitConnect = 2;

    int m_size;
    double[] m_dataCache;
    byte[] m_flagCache;

    internal R2Cache(int initialSize) {
      m_size = initialSize;
      m_dataCache = new double[m_size * 2]; // (coord, value) pairs
      m_flagCache = new byte[m_size];
    }

    internal R2Eval? TryGet(int index) {
      if (index >= m_flagCache.Length) {
        return null;
      }

      if ((m_flagCache[index] & BitValid) == 0)
        return null;

      int iV = index * 2;
      double xVal = m_dataCache[iV++];
      double val = m_dataCache[iV];

      bool connect = (m_flagCache[index] & BitConnect) == 0 ? false : true;

      return new R2Eval(val, xVal, connect);

    }

    internal void Store(int index, R2Eval eval) {
      if (index >= m_flagCache.Length){
        // Grows past the requested index with some headroom. For example, storing index 8 with
        // capacity 4 grows to 8·5/4 + 5 = 15 entries.
        int newIndex = (index*5)/4 + 5;
        m_flagCache = GaltaVan.Util.MemUtilities.realloc(m_flagCache, newIndex);
        m_dataCache = GaltaVan.Util.MemUtilities.realloc(m_dataCache, newIndex * 2);
      }

      int iData = index*2;

      m_dataCache[iData++] = eval.Coord;
      m_dataCache[iData] = eval.Value;

      m_flagCache[index] = (byte)(BitValid | (eval.ConnectWithNext ? BitConnect : 0));
    }
  }
}
