using System;
using System.Reflection;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.Util;

namespace GaltaVan.Tests.Tam3
{
	public class HeatsinkRegulatorTests
	{
		/// <summary>
		/// The heatsink regulator takes the bath temperature from its current curve; once the
		/// curve's end has passed, the bath is at the curve's destination, not at 0 degrees.
		/// </summary>
		[Test]
		public void ACurvePastItsEndGivesItsDestination()
		{
			Type curve = typeof(HeatsinkRegulator).GetNestedType("Curve", BindingFlags.NonPublic);
			// From 22 to 20 degrees over 600 s, ending at 1000 s.
			object from22To20 = Activator.CreateInstance(curve, BindingFlags.NonPublic | BindingFlags.Instance, null,
				new object[] { AbsTime.FromDouble(1000), 600.0, new double[] { 20, 2 } }, null);
			MethodInfo eval = curve.GetMethod("Eval", BindingFlags.NonPublic | BindingFlags.Instance);

			Assert.AreEqual(21, (double)eval.Invoke(from22To20, new object[] { AbsTime.FromDouble(700) }), 1e-9);
			Assert.AreEqual(20, (double)eval.Invoke(from22To20, new object[] { AbsTime.FromDouble(1300) }), 1e-9);
		}
	}
}
