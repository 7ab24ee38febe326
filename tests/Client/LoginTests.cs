using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using NUnit.Framework;

namespace GaltaVan.Tests.Client
{
	/// <summary>
	/// The client's login against the security service on 127.0.0.1, run by mono-service as its own
	/// process (within one process Mono would pass the objects between application domains, past
	/// the channel's password check): its Administrator made as EnterpriseManager's initial
	/// settings make it, the client connected as its login tracker connects and logging in as its
	/// login dialog does.
	/// </summary>
	public class LoginTests
	{
		public class ClientSide : MarshalByRefObject
		{
			public void Connect(int port)
			{
				LabAssistantCore.Init(ApplicationType.ClientApp, null, null, true);
				LabAssistantCore.InitRemotingClient();
				TcpServerConnectionInfo server = new TcpServerConnectionInfo("Security server", ServerId.Empty, "127.0.0.1", port);
				// The service listens before it publishes its user manager.
				for (int i = 0; ; i++)
				{
					try
					{
						ServerConnector.Connect(server, new string[] { "UserManager" });
						break;
					}
					catch (ServerConnectionException)
					{
						if (i == 300)
							throw;
						Thread.Sleep(100);
					}
				}
				UserManagerProxy.InitCurrent(server);
				UserManagerProxy.Current.WaitForInitialConnect();
			}

			/// <summary>"logged in" with a session; the refusal's message otherwise.</summary>
			public string Login(string name, string password, string newPassword)
			{
				try
				{
					LoginSession session = UserManagerProxy.LoginUser(UserManagerProxy.Current, name, password, newPassword);
					return session != null && session.SessionId != SessionId.Empty ? "logged in" : "no session";
				}
				catch (UnauthorizedAccessException e)
				{
					return e.Message;
				}
				catch (PasswordExpiredException e)
				{
					return e.Message;
				}
			}

			/// <summary>
			/// What the change-signature dialog gives when the logged-in user signs with the
			/// password, as a saved document's changes are signed.
			/// </summary>
			public string SignChanges(string name, string password)
			{
				LoginSession session = UserManagerProxy.LoginUser(UserManagerProxy.Current, name, password, null);
				SessionTracker.SetGlobalSessionId(session.SessionId, null);
				using (AddChangeSignatureForm form = new AddChangeSignatureForm())
				{
					form.Show();
					System.Windows.Forms.Application.DoEvents();
					form.Controls["tbPassword"].Text = password;
					((System.Windows.Forms.Button) form.Controls["okButton"]).PerformClick();
					if (form.SignatureResult != SignatureResult.Sign)
						return "not signed";
					return form.Signature.SigningType == SigningType.Change ? "change signature" : "other signature";
				}
			}
		}

		/// <summary>The service's settings, in the registry folder that Mono reads for this process.</summary>
		private static void WriteSettings(string registry, string folder, int port)
		{
			string key = Path.Combine(registry, "LocalMachine/software/galtavan/labassistant/securityserver");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n" +
				"<value name=\"SecurityFilesRoot\" type=\"string\">" + folder + "</value>\n" +
				"<value name=\"AuditFilesFolder\" type=\"string\">" + folder + "</value>\n" +
				"<value name=\"SecurityRemotingPort\" type=\"int\">" + port + "</value>\n</values>\n");
		}

		/// <summary>
		/// Calls the client on a thread of its own that the test's context does not flow to: the
		/// test framework's context travels with each call as an object of the test's domain,
		/// which the service could not reach.
		/// </summary>
		private static string OutsideTestContext(Func<string> call)
		{
			string result = null;
			Exception error = null;
			Thread thread;
			using (ExecutionContext.SuppressFlow())
			{
				thread = new Thread(() => { try { result = call(); } catch (Exception e) { error = e; } });
				thread.Start();
			}
			thread.Join();
			if (error != null)
				throw error;
			return result;
		}

		[Test, Timeout(90000)]
		public void KnownUserIsLoggedInAndWrongPasswordRefused()
		{
			WithService(client =>
			{
				Assert.AreEqual("Failed to login user 'Administrator', please check that name and password are correct.",
					OutsideTestContext(() => client.Login("Administrator", "wrong", null)));
				Assert.AreEqual("logged in", OutsideTestContext(() => client.Login("Administrator", "secret", null)));
			});
		}

		[Test, Timeout(90000)]
		public void ChangesAreSignedWithAChangeSignature()
		{
			WithService(client =>
			{
				Assert.AreEqual("change signature", OutsideTestContext(() => client.SignChanges("Administrator", "secret")));
			});
		}

		/// <summary>
		/// As the login dialog does for a user made with "must change password": refused at first,
		/// then logged in with the new password given, which is the password from then on.
		/// </summary>
		[Test, Timeout(90000)]
		public void PasswordThatMustBeChangedIsChangedAtLogin()
		{
			WithService(client =>
			{
				Assert.AreEqual("The password of 'jdoe' has expired and must be changed.",
					OutsideTestContext(() => client.Login("jdoe", "password", null)));
				Assert.AreEqual("logged in", OutsideTestContext(() => client.Login("jdoe", "password", "new password")));
				Assert.AreEqual("logged in", OutsideTestContext(() => client.Login("jdoe", "new password", null)));
			});
		}

		/// <summary>
		/// Runs the test's client against the service, whose users are the Administrator
		/// (password "secret") and jdoe ("password", which must be changed).
		/// </summary>
		private static void WithService(Action<ClientSide> test)
		{
			string folder = Path.Combine(Path.GetTempPath(), "login-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			int port = Stubs.GenuineChannelsTests.FreePort();

			GaltaVan.DataSets.PrimitiveTypes.registerTypes();
			UserManagerImpl.Init(folder, folder, false);
			SecurityServerBase.RegisterStandardPermissions();
			SecurityServerBase.RegisterStandardRoles();
			using (SessionTracker.BeginInternalSession())
			{
				UserManagerImpl.Local.InitDefaultUsers("secret");
				UserManagerImpl.Local.AddUser(new UserInfo(UserId.NewId(), "jdoe", "jdoe", true, false, null, null, null, null,
					null, null, null, null, null, null, null, null, null, ActiveDirectoryStatus.NonAdUser),
					"password", new PasswordOptions(true, false));
			}
			UserManagerImpl.ShutDown();
			WriteSettings(Path.Combine(folder, "registry"), folder, port);

			string bin = Path.GetDirectoryName(typeof(LoginTests).Assembly.Location);
			ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(folder, "lock") +
				" -m:LabAssistantSecurityService LabAssistantSecurityService.exe");
			start.WorkingDirectory = bin;
			start.UseShellExecute = false;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
			Process service = Process.Start(start);
			AppDomain clientDomain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				ClientSide client = (ClientSide) clientDomain.CreateInstanceAndUnwrap(
					typeof(ClientSide).Assembly.FullName, typeof(ClientSide).FullName);
				OutsideTestContext(() => { client.Connect(port); return null; });
				test(client);
			}
			finally
			{
				AppDomain.Unload(clientDomain);
				service.Kill();
				service.WaitForExit();
				Directory.Delete(folder, true);
			}
		}
	}
}
