/*
 * Checks that a ProxyBase connects again when its real object is asked for after Dispose, instead
 * of waiting.
 */
using System;
using System.Threading;
using GaltaVan.LabAssistant.Security;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	public class ProxyTests
	{
		private class Served : MarshalByRefObject
		{
		}

		private class Proxy : ProxyBase
		{
			public Proxy() : base(null)
			{
			}

			protected override Type RealObjectType
			{
				get { return typeof(Served); }
			}

			protected override MarshalByRefObject DoConnect()
			{
				return new Served();
			}

			public MarshalByRefObject Real
			{
				get { return RealObject; }
			}
		}

		[Test]
		public void ProxyConnectsAgainAfterDispose()
		{
			Proxy proxy = new Proxy();
			Assert.IsNotNull(proxy.Real);
			proxy.Dispose();

			MarshalByRefObject real = null;
			// The read runs on a background thread, so a hang ends in the ten-second join failing
			// rather than in a stuck test run.
			Thread user = new Thread(delegate() { real = proxy.Real; });
			user.IsBackground = true;
			user.Start();

			Assert.IsTrue(user.Join(10000), "the proxy waits for a connection that never comes");
			Assert.IsNotNull(real);
		}
	}
}
