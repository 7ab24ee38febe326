/*
 * Builds a titration model twice: once with the true binding constant and enthalpy to compute
 * injection heats, then again with those heats as measurements to fit both back. Titration links
 * the reaction, the vessel and syringe contents, and 1e-5 per injection into a linear equation set
 * whose optimizer holds the enthalpy as parameter 0. The fit guesses start values over exponential
 * ranges and then refines them with a restrained optimizer.
 */
using System;
using System.Collections;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Optimizer;
using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.LabAssistant.Analysis.Ligand;

namespace GaltaVan.Tests.Analysis
{
	[TestFixture]
	public class LigandBindingTests
	{
		// M + L <-> ML in 1 ml with 0.1 mM of M, 2 mM of L injected 10 ul at a time, as the
		// binding analysis form builds it from its model and contents.
		class Titration
		{
			internal ParameterSetter K;
			internal LinearOptimizer Heats;

			internal Titration(double[] measured) {
				TextReactionParser parser = new TextReactionParser();
				ModelBuilder builder = new ModelBuilder();
				K = builder.addReaction(parser.parse("M + L - ML"));
				// Both tables are keyed by the model's substance, with an entry for every molecule
				// and zero for those not present.
				Hashtable vessel = new Hashtable(), syringe = new Hashtable();
				foreach (Molecule molecule in parser.getMolecules()) {
					string name = ReactionText.createMoleculeText(molecule, true);
					vessel[builder.convertMolecule(molecule)] = new CDouble(name == "M" ? 1e-4 : 0);
					syringe[builder.convertMolecule(molecule)] = new CDouble(name == "L" ? 2e-3 : 0);
				}
				BindingEvaluator evaluator = new BindingEvaluator(builder.getModel());
				double[] volumes = new double[measured.Length];
				for (int i = 0; i < volumes.Length; i++)
					volumes[i] = 1e-5;
				// Every injection gets the same volume and none is flagged in the bool array.
				evaluator.addTitrationResult(new TitrationResult(volumes, measured, new bool[measured.Length]),
					new LargeVesselModel(1e-3), vessel, syringe);
				Heats = new LinearOptimizer(evaluator.getLinearEquationSet());
			}
		}

		[Test]
		public void BindingConstantAndEnthalpyFittedToInjectionHeats() {
			// The heats of K = 1e5 /M and dH = -40 kJ/mol.
			Titration truth = new Titration(new double[20]);
			truth.K.Set(1e5);
			truth.Heats.getParameterSetter(0).Set(-40000);
			// update recomputes the equations from the constant just set.
			truth.Heats.update();
			double[] heats = new double[20];
			for (int i = 0; i < heats.Length; i++)
				heats[i] = -40000 * truth.Heats.getEquation(i)[0];

			Titration fit = new Titration(heats);
			ParameterSetter[] parameters = { fit.K, fit.Heats.getParameterSetter(0) };
			double[] values = new Guesser(fit.Heats, parameters).guess(new Guesser.Input[] {
				new Guesser.ExponentialRange(1, 1e8), new Guesser.ExponentialRange(1, 1e8) });
			new RestrainedOptimizer(fit.Heats, parameters).optimize(values);
			// values[0] is the constant and must be within 1 % of 1e5; the enthalpy is read from
			// the optimizer, also within 1 %.
			Assert.AreEqual(1e5, values[0], 1e3);
			Assert.AreEqual(-40000, fit.Heats.getValue(0), 400);
		}
	}
}
