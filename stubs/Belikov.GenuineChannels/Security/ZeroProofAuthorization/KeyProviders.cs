// Stand-in for Belikov.GenuineChannels (the remoting library): the password keys. The client proves
// that it knows the password of its login without sending it: it sends the login, a fresh nonce and
// an HMAC-SHA256 of both keyed with the password; the server makes the same HMAC with the password
// that its authorization manager holds for the login.
using System;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Belikov.GenuineChannels.GenuineExceptions;

namespace Belikov.GenuineChannels.Security.ZeroProofAuthorization
{
	[Flags]
	public enum ZpaFeatureFlags
	{
		HashedPasswordPreferable = 1,
		CipherBlockChainingEncryption = 2,
	}

	/// <summary>Gives the server the password of a login, or null for a login it does not know.</summary>
	public interface IAuthorizationManager
	{
		string GetPassword(string login);
	}

	internal static class ZpaProof
	{
		internal static string Make(string password, string login, string nonce)
		{
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(password ?? String.Empty)))
			{
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(login + "\n" + nonce)));
			}
		}
	}

	public class KeyProvider_ZpaClient : IKeyProvider, IClientKey
	{
		private readonly ZpaFeatureFlags flags;

		public KeyProvider_ZpaClient(ZpaFeatureFlags flags, string login, string password)
		{
			this.flags = flags;
			this.Login = login;
			this.Password = password;
		}

		public string Login { get; set; }
		public string Password { get; set; }

		void IClientKey.WriteProof(ITransportHeaders headers)
		{
			byte[] nonce = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(nonce);
			}
			string nonceText = Convert.ToBase64String(nonce);
			headers[SecurityHeaders.Login] = this.Login;
			headers[SecurityHeaders.Nonce] = nonceText;
			headers[SecurityHeaders.Proof] = ZpaProof.Make(this.Password, this.Login, nonceText);
		}
	}

	public class KeyProvider_ZpaServer : IKeyProvider, IServerKey
	{
		private readonly ZpaFeatureFlags flags;
		private readonly IAuthorizationManager authorizationManager;

		public KeyProvider_ZpaServer(ZpaFeatureFlags flags, IAuthorizationManager authorizationManager)
		{
			this.flags = flags;
			this.authorizationManager = authorizationManager;
		}

		IPrincipal IServerKey.Check(ITransportHeaders headers)
		{
			string login = headers[SecurityHeaders.Login] as string;
			string nonce = headers[SecurityHeaders.Nonce] as string;
			string proof = headers[SecurityHeaders.Proof] as string;
			string password = login == null ? null : this.authorizationManager.GetPassword(login);
			if (password == null || nonce == null || proof != ZpaProof.Make(password, login, nonce))
				throw new PasswordKnowledgeIsNotProved(login);
			return new GenericPrincipal(new GenericIdentity(login, "ZPA"), null);
		}
	}
}
