namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The server's multi-calorimeter configurator as the core knows it; its users cast it to
	/// the configurator class (MultiCalConfigurator) that implements it.
	/// </summary>
	public interface IMultiCalConfigurator
	{
	}
}
