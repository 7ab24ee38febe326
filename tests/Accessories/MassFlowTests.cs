/*
 * Each case runs in a fresh application domain through RunAlone, so the box's devices end when
 * that domain unloads. Open registers the data types, starts a user manager with null, subscribes
 * the mass flow product and places a mock controller on an emulated box. It then opens the port
 * and polls the local device manager until a flow device appears. The cases drive that device
 * directly or through its window, and poll either the device's data set or the mock controller
 * until the value arrives or a deadline passes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using AccessoryBox;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The mass flow controller on the emulated accessory box, as the server opens the box: its
	/// product makes the flow device when the controller's RPC client is announced; a client sets
	/// the humidity, which the controller moves to and the device reports; a humidity above 100 %
	/// is refused; a total flow set in the flow window reaches the controller. It runs in an application domain of its own, as the box's devices run until the
	/// domain ends.
	/// </summary>
	public class MassFlowTests
	{
		private class EmulatedPort : IEmulatedBinaryPortHandle
		{
			internal AccBoxEmulator emulator = new AccBoxEmulator();

			public ReceiverSocket CreateSocket()
			{
				emulator.Open();
				return emulator.EmulatedSerialPortSocket;
			}
		}

		/// <summary>
		/// The new domain takes the current domain's setup so that it resolves the same assemblies;
		/// it is unloaded in finally even when the case fails, which stops everything the case
		/// started.
		/// </summary>
		private static void RunAlone(CrossAppDomainDelegate test)
		{
			AppDomain domain = AppDomain.CreateDomain("MassFlow", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(test);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// The order matters: the product must be subscribed and the controller placed on the
		/// emulator before the port opens, or the announcement of the controller's client finds no
		/// one to make the device.
		/// </summary>
		private static FlowDevice Open(out MockMassFlow controller)
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			RemoteDeviceManager.addSubscriber(new MassFlowServerProduct());
			EmulatedPort port = new EmulatedPort();
			controller = MockMassFlow.Create(port.emulator, 206, 6);
			new AccBoxPortHandler().OpenPort(port, 57600).Open();

			FlowDevice flow;
			DateTime end = DateTime.Now.AddSeconds(30);
			// Polls every 100 ms; Assert.Less fails the case once the 30 s deadline has passed.
			while ((flow = DeviceManager.Local.GetDevices().OfType<FlowDevice>().FirstOrDefault()) == null)
			{
				Assert.Less(DateTime.Now, end, "the mass flow controller was not found on the accessory box");
				Thread.Sleep(100);
			}
			return flow;
		}

		[Test]
		public void HumiditySetPointIsFollowedAndOneAbove100PercentIsRefused()
		{
			RunAlone(SetPoint);
		}

		private static void SetPoint()
		{
			MockMassFlow controller;
			FlowDevice flow = Open(out controller);
			// TargetRH reads 40 at once, while the measured value only climbs toward it.
			flow.SetRH(40);
			Assert.AreEqual(40, flow.TargetRH, 1e-9);
			FloatValue measured = (FloatValue)flow.GetValue("volatileData.publicData.measuredRH");
			DateTime end = DateTime.Now.AddSeconds(20);
			// Any measured value of 5 or more counts as following the set point.
			while (measured.GetRaw() < 5)
			{
				Assert.Less(DateTime.Now, end, "the measured humidity did not follow the set point");
				Thread.Sleep(200);
			}
			// The mock controller's own RH is checked to stay below 0.4, both here and again after
			// the 120 set point, which must not reach it.
			Assert.Less(controller.RH, 0.4);

			flow.SetRH(120);
			// The refused 120 leaves the target at 40; the 1.5 s pause gives a wrongly sent
			// command time to arrive before the controller is checked.
			Assert.AreEqual(40, flow.TargetRH, 1e-9);
			Thread.Sleep(1500);
			Assert.Less(controller.RH, 0.4);
		}

		[Test]
		public void ATotalFlowSetInTheFlowWindowReachesTheController()
		{
			RunAlone(TotalFlow);
		}

		private static void TotalFlow()
		{
			MockMassFlow controller;
			FlowDevice flow = Open(out controller);
			// 3e-3 per minute expressed per second: 3e-3 / 60 = 5e-5.
			const double threeMlPerMinute = 3e-3 / 60;
			using (MassFlowControlForm form = new MassFlowControlForm(flow))
			{
				// Assumes the form's first control is a TabControl whose first page holds the
				// total flow edit.
				Control page = ((TabControl)form.Controls[0]).TabPages[0];
				SubscriberEdit edit = page.Controls.OfType<SubscriberEdit>().Single(e => e.DataSetKey == "persistentData.publicData.totalMassFlow");
				// The Set button is taken as the one whose Top lies within 5 pixels of the edit's,
				// that is on the same row; Single fails if none or several match.
				Button set = page.Controls.OfType<Button>().Single(b => Math.Abs(b.Top - edit.Top) < 5);
				edit.Value = threeMlPerMinute;
				// Control.OnClick is protected, so it is called through reflection to raise Click
				// on a form that is never shown, where PerformClick would do nothing.
				typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(set, new object[] { EventArgs.Empty });
			}
			Assert.AreEqual(threeMlPerMinute, flow.TotalMassflow, 1e-12);
			DateTime end = DateTime.Now.AddSeconds(10);
			// The controller holds the flow as a fraction of the device's maximum, so the set flow
			// is divided by MaxTotalFlow before the comparison, within 1e-3.
			while (Math.Abs(controller.TotalFlow - threeMlPerMinute / flow.MaxTotalFlow) > 1e-3)
			{
				Assert.Less(DateTime.Now, end, "the controller did not take the total flow");
				Thread.Sleep(100);
			}
		}

		[Test]
		public void ARunningHumidityRampEndsInTheFuture()
		{
			RunAlone(RampEnd);
		}

		private static void RampEnd()
		{
			MockMassFlow controller;
			FlowDevice flow = Open(out controller);
			// A ramp from 0 to 40 over 600; the end time checked below must lie more than 500 s
			// ahead.
			flow.StartRHRamp(0, 40, 600);
			MassFlowInterface rh = new MassFlowInterface(null, flow);
			ScanData scan;
			DateTime end = DateTime.Now.AddSeconds(10);
			// The scan appears only once the ramp is running, so it is polled for up to 10 s.
			while ((scan = rh.CurrentScan) == null)
			{
				Assert.Less(DateTime.Now, end, "the ramp did not start");
				Thread.Sleep(100);
			}
			Assert.Greater((scan.EndTime - AbsTime.Now).TotalSeconds, 500);
		}

		[Test]
		public void TheFlowSwitchModeAClientSetsIsReportedWithItsIndex()
		{
			RunAlone(FlowSwitchMode);
		}

		private static void FlowSwitchMode()
		{
			MockMassFlow controller;
			FlowDevice flow = Open(out controller);
			((IMassFlowDevice)flow).SetModeFlowswitch(2);
			Assert.AreEqual(MassFlowMode.ModeFlowswitch, ((IMassFlowDevice)flow).MassFlowMode);
			Assert.AreEqual(2, ((IntegerValue)flow.GetValue("persistentData.publicData.mode.indexFlowSwitchMassflow")).GetRaw());
		}
	}
}
