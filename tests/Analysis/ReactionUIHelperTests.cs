/*
 * Checks that when a user clears a reaction's text in the binding analysis form, the next reaction
 * moves up and keeps its parameters. The test builds a form with panels for the contents, the
 * ampoule and syringe concentrations and the reactions, and loads a vector of two reactions into
 * ReactionUIHelper. It empties the first edit's text and moves focus away. Afterwards, the helper
 * and the vector each hold one reaction: the second one, with its k of 50.
 */
using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis.ChemModel;

namespace GaltaVan.Tests.Analysis
{
	/// <summary>
	/// The reactions of a binding analysis edited as its form does: the helper lays out one row per
	/// reaction of the analysis's reactions vector.
	/// </summary>
	public class ReactionUIHelperTests
	{
		static DataSet Reaction(string text, double k)
		{
			DataSet reaction = new DataSet();
			reaction.setString("reaction", text);
			// The k value is stored as a float value with an empty unit, and it is read back as a
			// FloatValue in the last assertion.
			DataSetUtil.addFloatValue(reaction, "k", k, "");
			return reaction;
		}

		[Test]
		public void AReactionClearedAboveAnotherTakesItsParametersAlong()
		{
			PrimitiveTypes.registerTypes();
			DataSet contents = new DataSet();
			DataSetUtil.addDataSet(contents, "ampoule");
			DataSetUtil.addDataSet(contents, "syringe");
			VectorValue reactions = new VectorValue();
			reactions.Add(Reaction("M + L - ML", 1e4));
			reactions.Add(Reaction("ML + L - ML2", 50));

			using (Form form = new Form())
			{
				Panel contentsPanel = new Panel { Dock = DockStyle.Top };
				Panel ampoulePanel = new Panel { Dock = DockStyle.Top };
				Panel syringePanel = new Panel { Dock = DockStyle.Top };
				Panel reactionsPanel = new Panel { Dock = DockStyle.Fill };
				TextBox next = new TextBox { Dock = DockStyle.Bottom };
				form.Controls.AddRange(new Control[] { reactionsPanel, contentsPanel, ampoulePanel, syringePanel, next });
				ReactionUIHelper.ConcentrationData[] cdatas = new ReactionUIHelper.ConcentrationData[] {
					new ReactionUIHelper.ConcentrationData(ampoulePanel, 0, 0, 100, new Size(80, 20)),
					new ReactionUIHelper.ConcentrationData(syringePanel, 0, 0, 100, new Size(80, 20)) };
				ReactionUIHelper helper = new ReactionUIHelper(contentsPanel, 0, new int[] { 0, 100 }, cdatas,
					reactionsPanel, 0, 0, new Size(200, 20), new Size(80, 20), 210, 240, 330, 360, 450, 480);
				helper.setAllData(new MolecularReaction[0], reactions, contents);
				// The helper is started before the form is shown.
				helper.start();
				form.Show();

				// The user clears the first reaction's text and leaves the field.
				ReactionEdit first = null;
				// The edit is found by its text rather than by its position in the panel.
				foreach (Control c in reactionsPanel.Controls)
					if (c is ReactionEdit && ((ReactionEdit)c).getReactionText() == "M + L - ML")
						first = (ReactionEdit)c;
				first.Focus();
				// DoEvents lets the focus change be processed before the text is touched.
				Application.DoEvents();
				// The edit's first child control holds the reaction text.
				first.Controls[0].Text = "";
				next.Focus();
				// Moving focus to another control and pumping messages makes the edit leave, which
				// is when the cleared text takes effect.
				Application.DoEvents();

				Assert.AreEqual(1, helper.getReactions().Length);
				Assert.AreEqual(1, reactions.Count);
				// The stored text has no spaces, unlike the "ML + L - ML2" that was put in.
				Assert.AreEqual("ML+L-ML2", ((DataSet)reactions[0]).getString("reaction"));
				Assert.AreEqual(50.0, ((FloatValue)((DataSet)reactions[0]).getValue("k")).Get().Value);
			}
		}
	}
}
