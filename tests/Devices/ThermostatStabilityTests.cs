using System;
using System.Reflection;
using System.Runtime.Serialization;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.Tests.Devices
{
	/// <summary>
	/// The TAM3 thermostat's stability detector on the raw bath temperature, fed as the bath
	/// supervisor feeds it, with the target at 25 °C.
	/// </summary>
	public class ThermostatStabilityTests
	{
		private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

		private static void Set(object target, Type type, string field, object value)
		{
			type.GetField(field, Fields).SetValue(target, value);
		}

		[Test]
		public void ABathThatLeftTheTargetForLongIsNotStableAtOnceOnItsReturn()
		{
			Assembly library = typeof(BathSupervisorServer).Assembly;
			Type regulatorType = library.GetType("GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.AbsoluteBathRegulator");
			Type monitorType = library.GetType("GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.StabilityMonitor");
			object device = FormatterServices.GetUninitializedObject(typeof(ThermostatServerDevice));
			Set(device, typeof(ServerDevice), "syncRoot", new TrackedMonitor());
			object server = FormatterServices.GetUninitializedObject(typeof(BathSupervisorServer));
			Set(server, typeof(BathSupervisorServer), "device", device);
			object regulator = FormatterServices.GetUninitializedObject(regulatorType);
			Set(regulator, regulatorType, "_server", server);
			Set(regulator, regulatorType, "_device", device);
			Set(regulator, regulatorType, "_finalTemperature", 25.0);
			Set(regulator, regulatorType, "_lastReportedTimeLeft", double.NaN);
			Set(regulator, regulatorType, "_timeLeftLastReportedScanData", -1.0);
			Set(server, typeof(BathSupervisorServer), "absoluteBathRegulator", regulator);
			object monitor = Activator.CreateInstance(monitorType, Fields, null, new[] { server }, null);
			MethodInfo input = monitorType.GetMethod("inputTemperature", Fields);

			// At the target for 10 s, then 0.1 K off for 1000 s, then back for 10 s.
			for (int time = 0; time <= 1020; time += 10)
				input.Invoke(monitor, new object[] { (double)time, time <= 10 || time > 1010 ? 25.0 : 25.1 });

			FieldInfo stable = monitorType.GetField("isLongTermStable", Fields);
			Assert.IsFalse((bool)stable.GetValue(monitor));

			// Stable once more than 240 s at the target have passed since its return.
			for (int time = 1030; time <= 1270; time += 10)
				input.Invoke(monitor, new object[] { (double)time, 25.0 });
			Assert.IsTrue((bool)stable.GetValue(monitor));
		}
	}
}
