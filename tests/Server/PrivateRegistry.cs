using System;
using System.IO;
using Microsoft.Win32;

namespace GaltaVan.Tests.Server
{
	/// <summary>
	/// An application domain with a registry of its own, in a folder of the test's: Mono takes the
	/// registry's place from MONO_REGISTRY_PATH when a domain first opens it, so the domain sees
	/// only what the test writes there (no add-on or setting of this machine's registry), and what
	/// it writes stays out of the machine's registry.
	/// </summary>
	internal static class PrivateRegistry
	{
		internal static AppDomain CreateDomain(string name, string folder)
		{
			string saved = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
			try
			{
				AppDomain domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
				domain.DoCallBack(OpenRegistry);
				return domain;
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", saved);
			}
		}

		private static void OpenRegistry()
		{
			Registry.LocalMachine.CreateSubKey("Software").Close();
		}
	}
}
