namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// None is zero and marks an id with no kind set.
	/// </summary>
	public enum ObjectIdType
	{
		None = 0,
		ResultsFile,
		DbProject,
		Experiment,
		Device,
		Server,
        Aco,
		AclId,
		UserId,
		EntryId,
		Session,
		GroupObjPlaceholder,

		// The other names that the parts use for the same kinds of id. Where the parts list
		// several names as distinct cases, they stand for distinct values above.
		Unknown = None,
		FileId = ResultsFile,
		ResultsDbFile = ResultsFile,
		RESULT_FILE = ResultsFile,
		Document = ResultsFile,
		ProjectId = DbProject,
		ResultsDbProject = DbProject,
		DatabaseProject = DbProject,
		Folder = DbProject,
		ExperimentId = Experiment,
		DeviceId = Device,
		DevInstId = Device,
		SingleDevice = Device,
		ResultsDbServer = Server,
		DatabaseId = Server,
		AcoId = Aco,
		AccessControlObject = Aco,
		Role = Aco,
		Object = Aco,
		System = AclId,
		RootObject = AclId,
		SecurityServer = AclId,
		MachineId = AclId,
		User = UserId,
		Group = UserId,
		SessionManager = EntryId
	}
}
