namespace GaltaVan.Security
{
	/// <summary>Checks a password against the rules that a password must meet.</summary>
	public interface IPasswordValidator
	{
	}
}
