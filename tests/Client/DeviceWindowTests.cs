using System.Collections.Generic;
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Client
{
	[TestFixture]
	public class DeviceWindowTests
	{
		private class Page : Control, IDisplayStateListener
		{
			public readonly List<string> Calls = new List<string>();
			void IDisplayStateListener.OnShow() { Calls.Add("show"); }
			void IDisplayStateListener.OnHide() { Calls.Add("hide"); }
		}

		/// <summary>
		/// The client's main window fills its MDI children and shows a device window again as its
		/// side bar does: a page of the window shown again is in view again (the thermostat's
		/// Control page stopped updating after another device's window had been shown).
		/// </summary>
		[Test]
		public void AWindowShownAgainAfterAnotherIsInViewAgain()
		{
			bool filled = DisplayStateTracker.UsingFilledMdiChildren;
			DisplayStateTracker.UsingFilledMdiChildren = true;
			try
			{
				using (Form main = new Form { IsMdiContainer = true })
				{
					DisplayStateTracker.TrackForm(main);
					BaseUIProvider.Init(main, null, null, true);
					main.Show();
					Form thermostat = new Form(), calorimeter = new Form();
					Page page = new Page();
					thermostat.Controls.Add(page);

					BaseUIProvider.DocumentFormShower.ShowDocumentForm(thermostat);
					BaseUIProvider.DocumentFormShower.ShowDocumentForm(calorimeter);
					BaseUIProvider.DocumentFormShower.ShowDocumentForm(thermostat);

					CollectionAssert.AreEqual(new[] { "show", "hide", "show" }, page.Calls);
				}
			}
			finally
			{
				DisplayStateTracker.UsingFilledMdiChildren = filled;
			}
		}
	}
}
