/*
 * Binds a check box by key to a boolean setting and checks that a CheckStateChanged handler
 * already reads the new state from the data set, and that a new box writes only when asked.
 */
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Client
{
	[TestFixture]
	public class SubscriberCheckboxTests
	{
		[Test]
		public void TheNonIsothermalWizardsCheckBoxWritesItsSettingBeforeItsChangeIsHandled()
		{
			DataSet settings = new DataSet();
			settings.setBoolean("wantInitialStability", new CBoolean(true));
			SubscriberCheckbox box = new SubscriberCheckbox();
			box.MultiValueProvider = new DataSetValueProvider(settings);
			box.DataSetKey = "wantInitialStability";
			// As NonIsothermalAmpouleWizardForm's designer code stores it for its check boxes.
			box.ValueTransfer = 0;
			// Starts true, so only a handler that ran and read false lets the assertion pass.
			bool seenByHandler = true;
			box.CheckStateChanged += delegate { seenByHandler = settings.getBoolean("wantInitialStability").booleanValue(); };

			// Unchecking raises CheckStateChanged; the data set must already hold false when the
			// handler reads it.
			box.CheckState = CheckState.Unchecked;

			Assert.That(seenByHandler, Is.False);
			Assert.That(new SubscriberCheckbox().ValueTransfer, Is.EqualTo(ValueTransfer.None), "a new box writes only when asked");
		}
	}
}
