/*
 * Holds a copy of an array of point tables together with a point limit and an optional minimum
 * interval; cloning means later changes to the caller's array do not change it.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	public class OldInterleaver
	{
		private IPointTable[] m_sources;

		private int m_maxNumPoints = 12000;
		private double? m_specifiedMinInterval = null;

		public OldInterleaver(IPointTable[] sources)
		{
			m_sources = (IPointTable[])sources.Clone();
		}

		internal static IColumn Interleave(IColumn[] sources, double? minInterval, double? maxInterval)
		{
			return null;
		}
	}
}
