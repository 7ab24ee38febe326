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
		/// Each category has a GUID of its own, so their audit entries can be told apart.
		/// </summary>
		public static readonly Guid Communication = new Guid("{6D3F0610-A626-4cdc-BDE9-378C19B68107}");
		public static readonly Guid Transporter = new Guid("{0804544B-81A7-4957-BC7F-CC9BA4FF3E7A}");
	}
}
