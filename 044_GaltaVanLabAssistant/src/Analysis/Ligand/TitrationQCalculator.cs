/*
 * Turns a titration into one energy value per point of the equilibrium shift. The constructor
 * stores the vessel model, optional filter time constant, initial vessel and syringe
 * concentrations, chemical model and per-component enthalpies. calculateEnergies hands the
 * titration and these settings to a new TitrationCalculator each call. It then weights each shift
 * row by dHs.
 */
using System.Collections;
using GaltaVan;
using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	public class TitrationQCalculator
	{
		internal VesselModel vesselModel;
		internal Parameter filterTimeConstant;
		internal IDictionary initialVesselConcentrations;
		internal IDictionary initialSyringeConcentrations;
		internal Model model;
		internal double[] dHs;

		internal TitrationQCalculator(VesselModel vesselModel, Parameter filterTimeConstant, IDictionary initialVesselConcentrations, IDictionary initialSyringeConcentrations, Model model, double[] dHs)
		{
			this.vesselModel = vesselModel;
			this.filterTimeConstant = filterTimeConstant;
			this.initialVesselConcentrations = initialVesselConcentrations;
			this.initialSyringeConcentrations = initialSyringeConcentrations;
			this.model = model;
			this.dHs = dHs;
		}

		/// <summary>
		/// Leaves the filter time constant null and passes every other setting through unchanged.
		/// </summary>
		internal TitrationQCalculator(VesselModel vesselModel, IDictionary initialVesselConcentrations, IDictionary initialSyringeConcentrations, Model model, double[] dHs)
			: this(vesselModel, null, initialVesselConcentrations, initialSyringeConcentrations, model, dHs)
		{}

		public double[] calculateEnergies(Titration titration)
		{
			TitrationCalculator tc = new TitrationCalculator(titration, vesselModel, filterTimeConstant, initialVesselConcentrations, initialSyringeConcentrations, model);
			double[][] dq = tc.calculateEquilibriumShift();
			double[] energies = new double[dq.Length];
			for (int i = 0; i < dq.Length; i++)
			{
				double[] dqi = dq[i];
				double energy = 0.0;
				// Only the first dHs.Length entries of each row are used, so every row must be at
				// least that long. Example: dqi = [0.002, 0.001] and dHs = [-40, 10] give energy =
				// -(-0.08 + 0.01) = 0.07.
				for (int j = 0; j < dHs.Length; j++)
				{
					energy -= dqi[j] * dHs[j];
				}
				energies[i] = energy;
			}
			return energies;
		}
	}
}
