using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Ids of the roles that every part registers its permissions under.
	/// </summary>
	public sealed class StandardRoles
	{
		private StandardRoles()
		{
		}

		public static readonly Guid Administrator = new Guid("8165ea37-f82e-4b16-9614-8973218f3490");
		public static readonly Guid User = new Guid("9abc5ad1-afdf-497b-9551-edf197cd8c0e");
	}

	/// <summary>
	/// Ids of the security contexts that a session can be begun in.
	/// </summary>
	public sealed class SecurityContextIds
	{
		private SecurityContextIds()
		{
		}

		/// <summary>
		/// Work done by a running experiment; its audit entries get the experiment context.
		/// </summary>
		public static readonly Guid Experiment = new Guid("99744a85-8551-4d43-8ad7-60da01c6ed51");
	}
}
