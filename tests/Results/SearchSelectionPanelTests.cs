/*
 * Checks that the results database search panel builds controls for a criterion of its search when
 * LayoutSearch is called, and takes them away again once the criterion has left the search.
 */
using System.Windows.Forms;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.ResultsDb.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	/// <summary>The results database search panel shows a criterion added to its search (run under Xvfb).</summary>
	public class SearchSelectionPanelTests
	{
		[Test]
		public void CriterionAddedToTheSearchShowsItsEditorsAndGoesWhenRemoved()
		{
			SearchableStringField fileName = new SearchableStringField(3, "_filename", "filename");
			using (Form form = new Form())
			{
				SearchSelectionPanel panel = new SearchSelectionPanel();
				panel.Dock = DockStyle.Fill;
				form.Controls.Add(panel);
				// A collection with only the file name field, so the criterion created below gets
				// its label text from it: the field's name followed by a colon.
				panel.SearchableCollection = new SearchableCollection(0, "", "", new SearchableItem[] { fileName });
				SearchDefinition search = new SearchDefinition();
				panel.SearchDefinition = search;
				Assert.AreEqual(0, panel.Controls.Count);

				SearchFieldCriterion criterion = SearchFieldCriterion.Create(fileName);
				search.SearchItems.Add(criterion);
				// The panel is laid out explicitly after each change to SearchItems; the test
				// asserts nothing before that call.
				panel.LayoutSearch();
				Label label = null;
				foreach (Control control in panel.Controls)
					if (control is Label && control.Text == "filename:")
						label = (Label)control;
				Assert.IsNotNull(label, "the criterion's label is not on the panel");
				Assert.Greater(panel.Controls.Count, 1, "the criterion's editors are not on the panel");

				search.SearchItems.Remove(criterion);
				panel.LayoutSearch();
				// The label must be taken off the panel, not just hidden.
				Assert.IsNull(label.Parent, "a removed criterion's label stays on the panel");
				Assert.AreEqual(0, panel.Controls.Count);
			}
		}
	}
}
