/*
 * Adds checking of a whole UserInfo to password validation.
 */
namespace GaltaVan.LabAssistant.Security
{
	using GaltaVan.Security;

	public interface IUserInfoValidator : IPasswordValidator
	{
		string ValidateUser(UserInfo userInfo);
	}
}
