namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Permissions that every access controlled object has: seeing and changing its access
	/// control list, and changing the security server's settings.
	/// </summary>
	public sealed class GenericRights
	{
		private GenericRights()
		{
		}

		public static readonly PermissionId ViewPermissions = new PermissionId("220a7d2f-1346-4c10-954e-d88363687354");
		public static readonly PermissionId ChangePermissions = new PermissionId("fe41665c-6029-4f7a-9b33-873fbb2c6512");
		public static readonly PermissionId ChangeSecuritySettings = new PermissionId("c562241c-d707-44da-93e3-cbf3b8b1ef37");
	}

	/// <summary>
	/// Permissions of the security server's user manager.
	/// </summary>
	public sealed class UserManagerRights
	{
		private UserManagerRights()
		{
		}

		public static readonly PermissionId ModifyUsers = new PermissionId("00230651-67f5-4beb-af3e-232a632311df");
		public static readonly PermissionId ResetPassword = new PermissionId("bfb7000d-8777-4b91-8c93-6f7ac12f377c");
	}

	/// <summary>
	/// Permission to connect to a server.
	/// </summary>
	public sealed class ServerRights
	{
		private ServerRights()
		{
		}

		public static readonly PermissionId Connect = new PermissionId("b755de71-d67b-4255-ae0d-d55d989f3b82");
	}

	/// <summary>
	/// Permissions on devices.
	/// </summary>
	public sealed class DeviceRights
	{
		private DeviceRights()
		{
		}

		public static readonly PermissionId View = new PermissionId("9e0dba5a-0d11-4bc1-880c-e06d280d6905");
		public static readonly PermissionId ChangeSettings = new PermissionId("19aa48dc-b39a-469d-98c1-e5a925338283");
		public static readonly PermissionId ChangeSettingsRunningOwnExperiment = new PermissionId("2885413f-3a41-44b7-a8d1-31679679e31d");
		public static readonly PermissionId ChangeSettingsRunningAnyExperiment = new PermissionId("60e6c2fe-f074-488f-b0f0-86cd7fbcac1b");
		public static readonly PermissionId ChangeAdvancedSettings = new PermissionId("efcd309d-5f06-48fb-8e39-0737ab569818");
	}

	/// <summary>
	/// Permissions on experiments.
	/// </summary>
	public sealed class ExperimentRights
	{
		private ExperimentRights()
		{
		}

		public static readonly PermissionId Create = new PermissionId("af1caae0-3494-4560-9b6c-c255695c0e1e");
		public static readonly PermissionId ViewAny = new PermissionId("fb7d7ac2-7bbe-4740-815b-74c9981fff1d");
		public static readonly PermissionId ChangeAny = new PermissionId("af5880fb-b59e-42f1-b336-a4fcee8f325d");
	}
}
