using GaltaVan.Util;
using GaltaVan.Mathematics;
using GaltaVan.MathAlgorithms.DataSmoothing;

namespace GaltaVan.LabAssistant.Analysis
{
	/// <summary>
	/// A data class that inherits from and operates on the analysis base class RawCurveData
	/// </summary>
	public class CalorimetricRawData : RawCurveData
    {
		/// <summary>
		/// The three arrays are passed to the base unchanged, so any rules about their lengths are
		/// those of RawCurveData.
		/// </summary>
		internal CalorimetricRawData (double[] yData, double[] timeData, bool[] connectData)
			:  base (yData, timeData, connectData)
		{	
		}
		
		/// <summary>
		/// Builds calorimetric data from any existing raw curve through the base constructor.
		/// </summary>
		internal CalorimetricRawData (RawCurveData src)
			: base (src)
		{
		}
    }
}
