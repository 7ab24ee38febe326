using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>
	/// The flow wizard's humidity profile as its page's grid shows and edits it (no form shown).
	/// </summary>
	public class FlowProfileGridTests
	{
		class ReturnEdit : FormattedEdit
		{
			public bool DialogKey(Keys key) { return ProcessDialogKey(key); }
		}

		[Test]
		public void ProfileStepShowsItsMixtureAndHoldDurationInTheirFormats()
		{
			FlowProfile profile = new FlowProfile();
			profile.Entries.Add(new FlowProfileEntry(35, 60, 0.01));
			using (GridControl grid = new GridControl())
			{
				FlowProfileMatrix matrix = new FlowProfileMatrix(profile);
				grid.setMatrix(matrix);

				// The matrix gives its values as numbers in cells it locks, with its own formats.
				Assert.AreEqual("35", grid.cellText(1, 0, matrix.elementAt(1, 0)));
				Assert.AreEqual("1m 0s", grid.cellText(2, 0, matrix.elementAt(2, 0)));
				matrix.Dispose();
			}
		}

		[Test]
		public void ReturnInAnEditThatWantsItIsItsOwnKeyNotTheFormsAcceptButton()
		{
			using (ReturnEdit edit = new ReturnEdit())
			{
				char pressed = ' ';
				edit.KeyPress += delegate(object sender, KeyPressEventArgs e) { pressed = e.KeyChar; };
				edit.WantReturn = true;
				Assert.IsTrue(edit.DialogKey(Keys.Return));
				Assert.AreEqual('\r', pressed);

				pressed = ' ';
				edit.WantReturn = false;
				Assert.IsFalse(edit.DialogKey(Keys.Return));
				Assert.AreEqual(' ', pressed);
			}
		}
	}
}
