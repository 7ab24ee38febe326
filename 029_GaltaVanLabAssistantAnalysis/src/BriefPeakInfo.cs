/*
 * Immutable pair of a peak's x position and amplitude, both set once by the constructor.
 */
using GaltaVan.DataSets.Schema;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;
using dataset = GaltaVan.DataSets.DataSet;
using GaltaVan.LabAssistant.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis
{
	public class BriefPeakInfo
	{
		public readonly double X;
		public readonly double Amplitude;

		public BriefPeakInfo(double x, double amplitude)
		{
			X = x;
			Amplitude = amplitude;
		}
	}
}
