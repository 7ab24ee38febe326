namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	/// <summary>
	/// The plug-in module of a slot of the data acquisition unit, as the server stores it; the
	/// values are the module ids of the client's ModuleInfo table.
	/// </summary>
	public enum HP34970AModule
	{
		NONE = ModuleInfo.NONE,
		TI44789A = ModuleInfo.HP34901A,
		TI34902A = ModuleInfo.HP34902A,
		TI34901A = ModuleInfo.HP34903A,
	}
}
