using System;
using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class SafeApplicationTests
	{
		private int calls;

		private void Count(object sender, EventArgs e) { calls++; }

		[Test]
		public void AHandlerAddedTwiceRunsOncePerIdle()
		{
			calls = 0;
			SafeApplication.Idle += Count;
			SafeApplication.Idle += Count;
			try
			{
				Application.RaiseIdle(EventArgs.Empty);
				Assert.AreEqual(1, calls);
			}
			finally
			{
				SafeApplication.Idle -= Count;
			}
			Application.RaiseIdle(EventArgs.Empty);
			Assert.AreEqual(1, calls);
		}

		[Test]
		public void AHandlerRemovedDuringIdleIsNotCalledInThatPass()
		{
			calls = 0;
			EventHandler remover = delegate { SafeApplication.Idle -= Count; };
			SafeApplication.Idle += remover;
			SafeApplication.Idle += Count;
			try
			{
				Application.RaiseIdle(EventArgs.Empty);
				Assert.AreEqual(0, calls);
			}
			finally
			{
				SafeApplication.Idle -= remover;
				SafeApplication.Idle -= Count;
			}
		}

		[Test]
		public void AThrowingHandlerDoesNotStopTheOthers()
		{
			calls = 0;
			EventHandler thrower = delegate { throw new InvalidOperationException("idle failure"); };
			SafeApplication.Idle += thrower;
			SafeApplication.Idle += Count;
			try
			{
				Assert.DoesNotThrow(() => Application.RaiseIdle(EventArgs.Empty));
				Assert.AreEqual(1, calls);
			}
			finally
			{
				SafeApplication.Idle -= thrower;
				SafeApplication.Idle -= Count;
			}
		}
	}
}
