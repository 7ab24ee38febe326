namespace GaltaVan.Core
{
	/// <summary>An object that carries a name. The files only name the type (GraphCommands' alias).</summary>
	public interface INameable
	{
	}
}
