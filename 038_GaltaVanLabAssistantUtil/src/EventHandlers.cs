namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Represents the method that will handle an action.
	/// </summary>
	/// <remarks>
	/// The action handlers shouldn't do anything that consumes more than
	/// a neglible amount of time and which isn't allowed to happen more
	/// than once without any problems.
	/// </remarks>
	public delegate void ActionHandler();
}
