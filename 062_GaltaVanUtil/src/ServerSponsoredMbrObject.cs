using System;
using System.Runtime.Remoting.Lifetime;

namespace GaltaVan.Util
{
	/// <summary>
	/// A remoted object whose lease is kept alive by a sponsor in the process that made it, from
	/// <see cref="AddSponsorTo"/> until <see cref="RemoveSponsorFrom"/>, however long its clients are silent.
	/// </summary>
	public class ServerSponsoredMbrObject : MarshalByRefObject
	{
		private static readonly ClientSponsor s_sponsor = new ClientSponsor();

		/// <summary>Sponsors the object's lease; an object without a lease (not remoted, or living for ever) is left as it is.</summary>
		public static void AddSponsorTo(MarshalByRefObject obj)
		{
			if (obj != null)
				s_sponsor.Register(obj);
		}

		public static void RemoveSponsorFrom(MarshalByRefObject obj)
		{
			if (obj != null)
				s_sponsor.Unregister(obj);
		}
	}
}
