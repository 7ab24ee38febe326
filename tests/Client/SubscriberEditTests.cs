/*
 * Binds edits by key to a power value in a data set, shows them on a form and types into their
 * text box. The cases check the prefixed display, writing back on change or only when asked,
 * following a changed value, and a refused checkout putting the old value back.
 */
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Client
{
	[TestFixture]
	public class SubscriberEditTests
	{
		/// <summary>
		/// Assumes the edit's first child control is its text box.
		/// </summary>
		private static TextBox TextBoxOf(SubscriberEdit edit)
		{
			return (TextBox)edit.Controls[0];
		}

		/// <summary>An edit bound by key to a value of a shown form's data set.</summary>
		private static SubscriberEdit Bind(Form form, DataSet data, ValueTransfer transfer)
		{
			SubscriberEdit edit = new SubscriberEdit();
			edit.Format = "#.###";
			edit.UsePrefix = true;
			edit.Subscribe = true;
			edit.ValueTransfer = transfer;
			edit.MultiValueProvider = new DataSetValueProvider(data);
			edit.DataSetKey = "power";
			form.Controls.Add(edit);
			DisplayStateTracker.TrackForm(form);
			form.Show();
			Application.DoEvents();
			return edit;
		}

		/// <summary>
		/// Focus is given and messages processed before the text is set, as when a user types into
		/// the box.
		/// </summary>
		private static void Type(SubscriberEdit edit, string text)
		{
			TextBox box = TextBoxOf(edit);
			box.Focus();
			Application.DoEvents();
			box.Text = text;
		}

		[Test]
		public void ShowsItsValueAndWritesAnEditBack()
		{
			DataSet data = new DataSet();
			data.setFloat("power", new CDouble(0.0025), "W");
			using (Form form = new Form())
			{
				SubscriberEdit edit = Bind(form, data, ValueTransfer.OnChange);
				// 0.0025 W with the format and prefix reads 2.5 mW.
				Assert.That(edit.Text, Is.EqualTo("2.5 mW"));

				// "4 m" is read with the prefix, 4 × 1e-3 = 0.004, and written at once because of
				// OnChange.
				Type(edit, "4 m");
				Assert.That(data.getFloat("power").doubleValue(), Is.EqualTo(0.004).Within(1e-12));

				data.setFloat("power", new CDouble(0.5), "W");
				Assert.That(edit.Text, Is.EqualTo("500 mW"), "a subscribing edit follows its value");
			}
		}

		[Test]
		public void TextThatIsNoNumberLeavesTheNumberAsItWas()
		{
			DataSet data = new DataSet();
			data.setFloat("power", new CDouble(1), "W");
			using (Form form = new Form())
			{
				SubscriberTextEdit edit = new SubscriberTextEdit();
				edit.MultiValueProvider = new DataSetValueProvider(data);
				edit.DataSetKey = "power";
				form.Controls.Add(edit);
				form.Show();
				edit.Value = "1 W";
				edit.TransferToDataSet();
				// The text edit's value "1 W" is transferred, yet the power keeps its number 1.
				Assert.That(data.getFloat("power").doubleValue(), Is.EqualTo(1));
			}
		}

		[Test]
		public void WritesOnlyWhenAskedUnlessItsTransferSaysOtherwise()
		{
			DataSet data = new DataSet();
			data.setFloat("power", new CDouble(1), "W");
			using (Form form = new Form())
			{
				// With no transfer, typing leaves the data set at 1 until TransferToDataSet writes
				// the 2.
				SubscriberEdit edit = Bind(form, data, ValueTransfer.None);
				Type(edit, "2");
				Assert.That(data.getFloat("power").doubleValue(), Is.EqualTo(1));

				edit.TransferToDataSet();
				Assert.That(data.getFloat("power").doubleValue(), Is.EqualTo(2));
			}
		}

		[Test]
		public void ACheckoutRefusedPutsTheValueBack()
		{
			DataSet data = new DataSet();
			data.setFloat("power", new CDouble(1), "W");
			using (Form form = new Form())
			{
				SubscriberEdit edit = Bind(form, data, ValueTransfer.OnChange);
				// The checkout refuses every write, so the typed 3 is not stored and the edit
				// shows 1 again.
				edit.SetCheckout(delegate { return false; });
				Type(edit, "3");
				Assert.That(data.getFloat("power").doubleValue(), Is.EqualTo(1));
				Assert.That(edit.Value, Is.EqualTo(1));
			}
		}
	}
}
