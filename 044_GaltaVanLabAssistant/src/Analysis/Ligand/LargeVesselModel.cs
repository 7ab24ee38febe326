using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// Treats the vessel as large enough that injected volume only dilutes the contents.
	/// </summary>
	public class LargeVesselModel : VesselModel
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public LargeVesselModel()
		{
		}

		/// <summary>
		/// Constructor to create a LargeVesselModel with an initial volume
		/// </summary>
		/// <param name="initialVolume">The initial volume of the large vessel model</param>
		public LargeVesselModel(double initialVolume)
		{
			// Sets only the starting volume; vesselVolume and vesselWeight are left to the base
			// class.
			initialVesselVolume = initialVolume;
		}

		/// <summary>
		/// Reset values to their values at startup
		/// </summary>
		public override void reset()
		{
			base.reset();
		}

		/// <summary>
		/// Simple model to recalculate vesselWeight as volume is injected
		/// </summary>
		/// <param name="volume">The injected volume</param>
		public override void inject(double volume)
		{
			vesselVolume += volume;
			// Fraction of the original contents still present, e.g. 1.0 initial and 0.25 injected
			// gives 1.0/1.25 = 0.8.
			vesselWeight = initialVesselVolume/vesselVolume;
		}
	}
}
