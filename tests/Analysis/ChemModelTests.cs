/*
 * Builds a one-reaction model from text, sets its binding constant and solves for the steady state
 * from given start amounts, then checks the equilibrium and the mass balance. A second case parses
 * reaction and molecule text and prints it back. Find maps a printed molecule text to the parser's
 * molecule, which the builder converts to the solver's substance index.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util.StdMath.Optimizer;
using GaltaVan.LabAssistant.Analysis.ChemModel;
using GaltaVan.LabAssistant.Analysis.Ligand;

namespace GaltaVan.Tests.Analysis
{
	[TestFixture]
	public class ChemModelTests
	{
		[Test]
		public void ReactionTextBalancesToItsBindingConstant() {
			// M + L <-> ML with K = [ML]/([M][L]) = 1e4 /M, from 1 mM of M and 2 mM of L
			TextReactionParser parser = new TextReactionParser();
			ModelBuilder builder = new ModelBuilder();
			// The setter returned for the reaction is the handle that sets its binding constant.
			ParameterSetter k = builder.addReaction(parser.parse("M + L - ML"));
			k.Set(1e4);
			Molecule[] molecules = parser.getMolecules();
			SteadyStateSolver solver = new SteadyStateSolver(builder.getModel());
			// Called after the constant is set, so the solver works with 1e4.
			solver.updateParameters();

			// Substances not set here, such as ML, start at zero.
			double[] initial = new double[solver.getNumSubstances()];
			int m = solver.getIndexSubstance(builder.convertMolecule(Find(molecules, "M")));
			int l = solver.getIndexSubstance(builder.convertMolecule(Find(molecules, "L")));
			int ml = solver.getIndexSubstance(builder.convertMolecule(Find(molecules, "ML")));
			initial[m] = 1e-3;
			initial[l] = 2e-3;
			double[] final = new double[initial.Length];
			solver.solve(initial, final, null);

			// The constant must hold within 0.01 % of 1e4, and the totals of M (1e-3) and L (2e-3)
			// must be kept whether free or bound.
			Assert.AreEqual(1e4, final[ml] / (final[m] * final[l]), 1e-4 * 1e4);
			Assert.AreEqual(1e-3, final[m] + final[ml], 1e-12);
			Assert.AreEqual(2e-3, final[l] + final[ml], 1e-12);
		}

		[Test]
		public void MoleculeTextRoundTrips() {
			TextReactionParser parser = new TextReactionParser();
			MolecularReaction reaction = parser.parse("2H2 + O2 -> 2H2O");
			Assert.AreEqual(MolecularReaction.REACTIONDIRECTION_RIGHT, reaction.reactionDirection);
			// A reaction parsed with "->" is printed back with "-"; its direction is kept in
			// reactionDirection instead.
			Assert.AreEqual("2H2 + O2 - 2H2O", ReactionText.createReactionText(reaction, true));
			Assert.AreEqual("SO4^2-", ReactionText.createMoleculeText(parser.parse("SO4^2- - X").left[0].molecule, true));
		}

		/// <summary>
		/// Matches by printed text, so the names must be given as createMoleculeText prints them;
		/// an unknown name throws ArgumentException carrying that text.
		/// </summary>
		static Molecule Find(Molecule[] molecules, string text) {
			foreach (Molecule molecule in molecules)
				if (ReactionText.createMoleculeText(molecule, true) == text)
					return molecule;
			throw new ArgumentException(text);
		}
	}
}
