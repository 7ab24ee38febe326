using GaltaVan.LabAssistant.ResultsDb;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The permissions that the standard categories of access controlled objects list: devices,
	/// experiments and the projects of the results database.
	/// </summary>
	public sealed class StandardRights
	{
		private StandardRights()
		{
		}

		public static readonly PermissionId[] Device = new PermissionId[] {
			DeviceRights.View, DeviceRights.ChangeSettings,
			DeviceRights.ChangeSettingsRunningOwnExperiment, DeviceRights.ChangeSettingsRunningAnyExperiment,
			DeviceRights.ChangeAdvancedSettings };

		public static readonly PermissionId[] Experiment = new PermissionId[] {
			ExperimentRights.Create, ExperimentRights.ViewAny, ExperimentRights.ChangeAny };

		public static readonly PermissionId[] ResultsDbProject = new PermissionId[] {
			ResultsDbRights.CreateProject, ResultsDbRights.Delete, ResultsDbRights.DeleteChildren,
			ResultsDbRights.DeletePermanently, ResultsDbRights.DeleteChildrenPermanently,
			ResultsDbRights.Move, ResultsDbRights.Read, ResultsDbRights.Write };
	}
}
