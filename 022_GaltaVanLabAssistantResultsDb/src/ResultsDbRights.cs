using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// The permissions on the results database's projects and files. The ids are stored in the
	/// access control lists, so they must not change.
	/// </summary>
	public sealed class ResultsDbRights {
		private ResultsDbRights() {
		}

		public static readonly PermissionId CreateProject = new PermissionId("{5ADC9BF8-89BA-4D52-AAB3-7B8C6AF3E105}");
		public static readonly PermissionId Delete = new PermissionId("{DE71F6A6-3591-4DF5-97AE-FC4C1AC357F2}");
		public static readonly PermissionId DeleteChildren = new PermissionId("{91DE14BB-072B-41A1-860B-7F8E21430691}");
		public static readonly PermissionId DeletePermanently = new PermissionId("{9C0ABBC9-2BC1-4ACE-8388-F6F22EB6FA9F}");
		public static readonly PermissionId DeleteChildrenPermanently = new PermissionId("{C77F927B-28DF-4797-A906-FD3F5FFD5FCC}");
		public static readonly PermissionId Move = new PermissionId("{D07CBE5B-DAC5-465A-9C94-FC816E4DB58A}");
		public static readonly PermissionId Read = new PermissionId("{A89C1500-A5B8-4308-B133-9BB53D8B8EEC}");
		public static readonly PermissionId Write = new PermissionId("{41AD9774-AD31-4EBE-8936-441D6626B539}");
	}
}
