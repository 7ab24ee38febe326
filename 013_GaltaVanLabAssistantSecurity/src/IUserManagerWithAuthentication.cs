namespace GaltaVan.LabAssistant.Security
{
	using GaltaVan.Security;

	/// <summary>
	/// Interface for managing users and authentication.
	/// </summary>
	public interface IUserManagerWithAuthentication : IUserManager
	{

		#region User management

		// Username handling

		/// <summary>
		/// Initilizes the LogIn Dialog with the event LogInDialog.BeginLogIn.
		/// </summary>
		/// <param name="name">The name of the user to login.</param>
		/// <param name="automaticLogin">This dialog was open because of a
		/// automatic login attemt. The dialog should hide its UI elements
		/// and the user should not be allowed to enter values.</param>
		void BeginAuthentication(string name, bool automaticLogin);

		/// <summary>
		/// login current user with the event LogInDialog.LoginCurrentUser
		/// </summary>
		/// <param name="newPassword">If the current user is using a common password this parameter is
		/// set to the current password. If the user is attempting to use a new password this value is
		/// set to the new password value. This prevents the client from sending any unencrypted passwords.</param>
		/// <returns>Returns the session that was created if the login succeeded, otherwise it returns null.</returns>
		LoginSession LoginCurrentUser(string name, string newPassword);

		/// <summary>
		/// Builds a signature for the named user, which IUserManager.ValidateSignature checks.
		/// </summary>
		Signature CreateSignature(string name);
		/// <summary>
		/// The password passes as the login call describes, so no plain password crosses from the
		/// client.
		/// </summary>
		void SetUserPassword(string name, string newPassword);
		/// <summary>
		/// Reports the end of an attempt started with BeginAuthentication; exactly one of this pair
		/// is expected per attempt.
		/// </summary>
		void AuthenticationFailed(string name, string securitySessionName);
		/// <summary>
		/// The session name ties the result to the attempt it ends.
		/// </summary>
		void AuthenticationFinished(string name, string securitySessionName);

		#endregion
	}
}
