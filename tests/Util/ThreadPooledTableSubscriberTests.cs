using System.Collections.Generic;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	/// <summary>A table subscriber's passes: requests arriving during a pass are merged, none lost.</summary>
	public class ThreadPooledTableSubscriberTests
	{
		class Recorder : ThreadPooledTableSubscriber
		{
			internal readonly List<bool> Passes = new List<bool>();
			internal readonly ManualResetEvent Entered = new ManualResetEvent(false);
			internal readonly ManualResetEvent Release = new ManualResetEvent(false);

			internal Recorder(TableValue table) : base(table) { }

			protected override void Process(bool full)
			{
				lock (Passes) Passes.Add(full);
				Entered.Set();
				Release.WaitOne(5000);
			}
		}

		[Test]
		public void FullUpdateAskedWhileAnAppendIsPendingIsDone()
		{
			Recorder recorder = new Recorder(new TableValue());
			recorder.Enabled = true;
			recorder.TrigAppendUpdate();
			Assert.IsTrue(recorder.Entered.WaitOne(5000));
			// During the first pass an append is asked for, then a full update.
			recorder.TrigAppendUpdate();
			recorder.TrigFullUpdate();
			recorder.Release.Set();
			recorder.Enabled = false;
			CollectionAssert.AreEqual(new[] { false, true }, recorder.Passes);
		}
	}
}
