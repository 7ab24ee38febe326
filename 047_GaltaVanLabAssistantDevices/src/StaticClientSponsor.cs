using System;
using System.Runtime.Remoting.Lifetime;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Keeps the leases of remote objects that a client holds (a server's commander, interface or
	/// adder) alive from Register until Unregister, however long the client leaves them unused.
	/// </summary>
	public static class StaticClientSponsor
	{
		private static readonly ClientSponsor sponsor = new ClientSponsor();

		/// <summary>An object without a lease (not remote, or living for ever) is left as it is.</summary>
		public static void Register(MarshalByRefObject obj)
		{
			if (obj != null)
				sponsor.Register(obj);
		}

		/// <summary>A null object, or one never registered, is passed over.</summary>
		public static void Unregister(MarshalByRefObject obj)
		{
			if (obj != null)
				sponsor.Unregister(obj);
		}
	}
}
