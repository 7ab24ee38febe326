namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Represents a method without parameters or return value.
	/// </summary>
	internal delegate void MethodInvoker();
}
