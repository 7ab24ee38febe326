/*
 * Checks that an EventDispatcher raises HandlersChangedSynchronized and then HandlersChanged only
 * when its handler list changes between empty and non-empty.
 */
using System;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class DelegateDispatcherHandlersChangedTests
	{
		private void Handler1(object sender, EventArgs e) { }
		private void Handler2(object sender, EventArgs e) { }

		[Test]
		public void RaisedWhenTheFirstHandlerComesAndTheLastGoes()
		{
			EventDispatcher dispatcher = new EventDispatcher();
			string seen = "";
			dispatcher.HandlersChangedSynchronized += delegate { seen += dispatcher.IsEmpty ? "S0" : "S1"; };
			dispatcher.HandlersChanged += delegate { seen += dispatcher.IsEmpty ? "C0" : "C1"; };
			dispatcher.Collection.Add(new EventHandler(Handler1));
			dispatcher.Collection.Add(new EventHandler(Handler2));
			// Handler2 is left, so the dispatcher is not empty and neither event fires; removal
			// matches a new delegate for the same method.
			dispatcher.Collection.Remove(new EventHandler(Handler1));
			Assert.AreEqual("S1C1", seen);
			dispatcher.Collection.Remove(new EventHandler(Handler2));
			// The last removal empties the list, so both events fire again, now seeing IsEmpty
			// true.
			Assert.AreEqual("S1C1S0C0", seen);
		}
	}
}
