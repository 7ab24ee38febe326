/*
 * Runs the DeviceFileInstaller program's non-public Main on a temporary output folder, checks that
 * a device file lands in the common application data folder under Devices, and checks that a
 * second run leaves the installed copy unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using NUnit.Framework;

namespace GaltaVan.Tests.Programs
{
	public class DeviceFileInstallerTests
	{
		[Test]
		public void CopiesDeviceFilesWithoutOverwriting()
		{
			string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			string devices = Path.Combine(output, "DeviceFiles");
			Directory.CreateDirectory(devices);
			string name = "test-" + Guid.NewGuid().ToString("N") + ".xml";
			File.WriteAllText(Path.Combine(devices, name), "first");
			string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"GaltaVan", "LabAssistant", "Router", "Devices", name);
			// Main is found by reflection, so the test needs only the assembly to be loadable by
			// name.
			MethodInfo main = Type.GetType("DeviceFileInstaller.Program, DeviceFileInstaller")
				.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
			try
			{
				// The first run passes the folder wrapped in quotes and the second passes it bare,
				// so both argument forms are exercised.
				main.Invoke(null, new object[] { new[] { "\"" + output + "\"" } });
				Assert.AreEqual("first", File.ReadAllText(installed));

				// The source file changes before the second run, so reading back "first" shows
				// that the existing copy was kept.
				File.WriteAllText(Path.Combine(devices, name), "second");
				main.Invoke(null, new object[] { new[] { output } });
				Assert.AreEqual("first", File.ReadAllText(installed));
			}
			finally
			{
				File.Delete(installed);
				Directory.Delete(output, true);
			}
		}
	}
}
