using System;
using System.Security.Cryptography;
using System.Text;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The one-way form in which passwords are kept by the security server and proved by clients.
	/// </summary>
	public sealed class PasswordUtility
	{
		private PasswordUtility()
		{
		}

		/// <summary>
		/// The SHA-256 hash of the password's UTF-8 bytes, as Base64; null for a null password.
		/// </summary>
		public static string CreateHashedPassword(string password)
		{
			if(password == null)
				return null;
			using(SHA256 sha = SHA256.Create())
			{
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
			}
		}
	}
}
