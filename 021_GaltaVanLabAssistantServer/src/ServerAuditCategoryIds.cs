namespace GaltaVan.LabAssistant.Server
{
	using System;
	using GaltaVan.LabAssistant.Core;

	public sealed class ServerAuditCategoryIds
	{
		private ServerAuditCategoryIds()
		{
		}
		
		/// <summary>
		/// Both categories use the same GUID, so audit entries from these two categories look the
		/// same.
		/// </summary>
		public static readonly Guid Communication = new Guid("{6D3F0610-A626-4cdc-BDE9-378C19B68107}");
		public static readonly Guid Transporter = new Guid("{6D3F0610-A626-4cdc-BDE9-378C19B68107}");
	}
}
