/*
 * Holds four correction coefficients that are set once by the internal constructor and read only
 * by code in the same assembly. NoCorrection is a shared instance whose coefficients are all zero.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
	public class ReferenceCorrection
	{
		internal readonly double BOffset;
		internal readonly double DifferentialOffset;
		internal readonly double BOverDifferential;
		internal readonly double DifferentialOverResidual;

		internal ReferenceCorrection(double bOffset,double diffOffset,
			double bOverDiff,double diffOverRes)
		{
			this.BOffset = bOffset;
			this.DifferentialOffset = diffOffset;
			this.BOverDifferential = bOverDiff;
			this.DifferentialOverResidual = diffOverRes;
		}

		internal static readonly ReferenceCorrection NoCorrection = new ReferenceCorrection(0,0,0,0);
	}
}
