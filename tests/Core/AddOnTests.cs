using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Microsoft.Win32;
using NUnit.Framework;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.Tests.Core
{
	/// <summary>
	/// The add-ons that a program loads: the assemblies named under the AddOns registry key for
	/// its kind (Server or Client), whose LabAssistantServerAddOn or LabAssistantClientAddOn class
	/// is initialised, started and shut down.
	/// </summary>
	public class AddOnTests
	{
		private const string AddOnsKey = @"Software\GaltaVan\LabAssistant\AddOns\";

		/// <summary>An add-on that records its calls in its application domain's "calls".</summary>
		private const string AddOnSource = @"
public class {0}
{{
	static void Record(string call) {{ System.AppDomain.CurrentDomain.SetData(""calls"", System.AppDomain.CurrentDomain.GetData(""calls"") + ""{1}."" + call + "" ""); }}
	public static void Initialize() {{ Record(""Initialize""); {2} }}
	public static void Start(string[] args) {{ Record(""Start("" + string.Join("","", args) + "")""); }}
	public static void ShutDown() {{ Record(""ShutDown""); }}
}}";

		[Test]
		public void RegisteredServerAddOnsAreInitializedStartedAndShutDown()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string[] names = { "CoreTestServer", "CoreTestFailing", "CoreTestClient" };
			try
			{
				Register(names[0], "Server", Compile(folder, names[0], "LabAssistantServerAddOn", ""));
				Register(names[1], "Server", Compile(folder, names[1], "LabAssistantServerAddOn", "throw new System.Exception();"));
				Register(names[2], "Client", Compile(folder, names[2], "LabAssistantClientAddOn", ""));

				AppDomain domain = AppDomain.CreateDomain("Server", null, AppDomain.CurrentDomain.SetupInformation);
				try
				{
					domain.DoCallBack(RunServerAddOns);
					string calls = (string)domain.GetData("calls");
					StringAssert.Contains("CoreTestServer.Initialize CoreTestServer.Start(/pE) CoreTestServer.ShutDown", calls);
					// An add-on that fails to initialise is not started, and a client's is not loaded.
					StringAssert.Contains("CoreTestFailing.Initialize", calls);
					StringAssert.DoesNotContain("CoreTestFailing.Start", calls);
					StringAssert.DoesNotContain("CoreTestClient", calls);
				}
				finally
				{
					AppDomain.Unload(domain);
				}
			}
			finally
			{
				foreach (string name in names)
					Registry.LocalMachine.DeleteSubKeyTree(AddOnsKey + name, false);
				Directory.Delete(folder, true);
			}
		}

		/// <summary>As the server does at its start and its stop.</summary>
		private static void RunServerAddOns()
		{
			LabAssistantCore.Init(ApplicationType.Server);
			LabAssistantCore.LoadAndInitAddOnPackages();
			LabAssistantCore.StartupAddOnPackages(new string[] { "/pE" });
			LabAssistantCore.ShutDownAddOnPackages();
		}

		private static string Compile(string folder, string name, string className, string initializeBody)
		{
			CompilerParameters parameters = new CompilerParameters();
			parameters.OutputAssembly = Path.Combine(folder, name + ".dll");
			using (CSharpCodeProvider provider = new CSharpCodeProvider())
			{
				CompilerResults results = provider.CompileAssemblyFromSource(parameters,
					string.Format(AddOnSource, className, name, initializeBody));
				Assert.IsFalse(results.Errors.HasErrors, "The test's add-on did not compile");
			}
			return parameters.OutputAssembly;
		}

		private static void Register(string name, string kind, string assemblyPath)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AddOnsKey + name))
				key.SetValue(kind, assemblyPath);
		}
	}
}
