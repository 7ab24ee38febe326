using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace GaltaVan.Util
{
	/// <summary>
	/// A remoted object whose lease is kept alive by a sponsor in the process that made it, from
	/// <see cref="AddSponsorTo"/> until <see cref="RemoveSponsorFrom"/>, however long its clients are silent.
	/// </summary>
	public class ServerSponsoredMbrObject : MarshalByRefObject
	{
		/// <summary>Renews a lease as a call does: an object no longer sponsored ends that long after.</summary>
		private static readonly ClientSponsor s_sponsor = new ClientSponsor(LifetimeServices.RenewOnCallTime);

		/// <summary>Set while sponsored, so that a lease made later (when first remoted) gets the sponsor.</summary>
		private bool sponsored;

		public override object InitializeLifetimeService()
		{
			ILease lease = (ILease)base.InitializeLifetimeService();
			if (sponsored && lease != null)
				lease.Register(s_sponsor);
			return lease;
		}

		/// <summary>Sponsors the object's lease; an object not remoted yet is sponsored once it is (a server's
		/// device is added before any client asks for it); one living for ever is left as it is.</summary>
		public static void AddSponsorTo(MarshalByRefObject obj)
		{
			if (obj == null)
				return;
			SetSponsored(obj, true);
			s_sponsor.Register(obj);
		}

		public static void RemoveSponsorFrom(MarshalByRefObject obj)
		{
			if (obj == null)
				return;
			SetSponsored(obj, false);
			ILease lease = RemotingServices.IsTransparentProxy(obj) ? null : obj.GetLifetimeService() as ILease;
			if (lease != null)
				lease.Unregister(s_sponsor);
			s_sponsor.Unregister(obj);
		}

		private static void SetSponsored(MarshalByRefObject obj, bool value)
		{
			ServerSponsoredMbrObject local = obj as ServerSponsoredMbrObject;
			if (local != null && !RemotingServices.IsTransparentProxy(obj))
				local.sponsored = value;
		}
	}
}
