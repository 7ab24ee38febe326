namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// How much of the program the user is shown, from the least to the most. The parts name the
	/// same level in several ways: the names that share a value are one level.
	/// </summary>
	public enum UserLevel
	{
		Normal = 0,
		Trained = 1,
		Intermediate = 1,
		Experimentalist = 1,
		ADVANCED = 2,
		Expert = 2,
		Professional = 2,
		Researcher = 2,
		Master = 3,
		KeyOperator = 3,
		Administrator = 3,
		Admin = 3,
		SystemManager = 3,
		FactoryEngineer = 4,
		LabAssistantService = 4,
		Developer = 5,
	}
}
