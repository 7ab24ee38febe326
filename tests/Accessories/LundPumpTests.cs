/*
 * Two kinds of test share these helpers. The first connects a real RPC client to an emulated pump
 * on an emulated accessory box, dispenses through it, and checks the volume the call returns
 * against the listener's report and the vessel's total. The others each run in an application
 * domain of their own: they build a server device on the fixed OldUnit, take the client device it
 * yields from DeviceManager.Local, and check that the pump window leaves the matching buttons
 * disabled.
 */
using System;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The emulated Lund pump as the server opens it: the accessory box emulation with the pump on
	/// its stream bus, opened by the accessory box port handler at 57600 baud; the pump's RPC
	/// client that the RPC connector announces drives a pump unit, which dispenses into a vessel.
	/// The pump's window for a unit with an older firmware.
	/// </summary>
	public class LundPumpTests
	{
		/// <summary>A pump unit with firmware 1.5.33, which runs no slow moves.</summary>
		private class OldUnit : IPumpUnit
		{
			/// <summary>
			/// Every member returns a fixed value or does nothing, because the window tests read
			/// only the unit's reported properties and never drive it.
			/// </summary>
			public int Version { get { return 533; } }
			public int ModuleNumber { get { return 1; } }
			public int PumpType { get { return 0; } }
			public double RevolutionsPerMM { get; set; }
			/// <summary>
			/// Returns false: the thread pitch test expects the client device's CanSetThreadPitch,
			/// and the window's button, to follow from this.
			/// </summary>
			public bool CanSetRevolutionsPerMM { get { return false; } }
			public double SyringeVolume { get; set; }
			public double SyringeLength { get; set; }
			public double StepsPerMillimeter { get { return 200; } }
			public LundPumpAction CurrentAction { get { return LundPumpAction.None; } }
			public int VolumeToSteps(double injVol) { return 0; }
			public double StepsToVolume(int steps) { return 0; }
			public double CalculateExactDispenseDuration(double injVol, double duration) { return duration; }
			public double CalculateExactDispenseVolume(double injVol) { return injVol; }
			public double Dispense(double volume, double duration) { return volume; }
			public void Stop() { }
			public void FastForward() { }
			public void FastBackward() { }
			public void ToggleFastForward() { }
			public void ToggleFastBackward() { }
			public void SlowForward() { }
			public void SlowBackward() { }
			public void ToggleSlowForward() { }
			public void ToggleSlowBackward() { }
			public void Open() { }
			public void AddListener(ILundPumpUnitListener listener) { }
			public void RemoveListener(ILundPumpUnitListener listener) { }
			/// <summary>
			/// The accessors keep no handler, so this event is never raised.
			/// </summary>
			public event EventHandler CommunicationFailed { add { } remove { } }
		}

		private class Vessel : IMockVessel
		{
			/// <summary>
			/// Inject and the test's final read both lock the vessel, so the test reads a whole
			/// sum.
			/// </summary>
			internal double injected;

			public void Inject(double volume)
			{
				lock (this)
					injected += volume;
			}
		}

		private class EmulatedPort : IEmulatedBinaryPortHandle
		{
			/// <summary>
			/// The mock pump is attached to this emulator before the session exists; the emulator
			/// itself opens only when the handler asks for a socket.
			/// </summary>
			internal AccBoxEmulator emulator = new AccBoxEmulator();

			public ReceiverSocket CreateSocket()
			{
				emulator.Open();
				return emulator.EmulatedSerialPortSocket;
			}
		}

		private class PumpCatcher : RPCSubscriberAdapter
		{
			internal LundPumpRPC pump;
			internal readonly ManualResetEvent connected = new ManualResetEvent(false);

			/// <summary>
			/// Other components are ignored. Should a second pump client connect, it replaces the
			/// first, and the event stays set.
			/// </summary>
			public override void clientConnected(RemoteDeviceComponent component)
			{
				if (component is LundPumpRPC)
				{
					pump = (LundPumpRPC)component;
					connected.Set();
				}
			}
		}

		private class DispenseListener : ILundPumpUnitListener
		{
			/// <summary>
			/// -1 means no dispenseEnded has arrived yet.
			/// </summary>
			internal double dispensed = -1;
			internal readonly ManualResetEvent ended = new ManualResetEvent(false);

			public void upperLimitReached(int position) { }
			public void lowerLimitReached(int position) { }
			public void positionReport(int position, AbsTime time) { }
			public void buttonPressed() { }
			public void actionStarted(LundPumpAction action) { }
			public void actionStopped(LundPumpAction action) { }
			public void dispenseStarted(AbsTime time, double volume, double duration) { }
			public void dispenseFailed() { }

			public void dispenseEnded(double volume, double duration)
			{
				dispensed = volume;
				ended.Set();
			}
		}

		[Test]
		public void PumpDispensesTheVolumeIntoTheVessel()
		{
			// Ties LundPumpRPC to the pump's RPC id, so that the component the catcher waits for
			// can be of that type.
			RPCDatabase.registerRPCClientClass(typeof(LundPumpRPC), RPCIds.PID_TAM2_LUNDPUMP);
			PumpCatcher catcher = new PumpCatcher();
			RemoteDeviceManager.addSubscriber(catcher);
			EmulatedPort port = new EmulatedPort();
			Vessel vessel = new Vessel();
			// The pump must be on the emulator before the session opens the port, or the box
			// starts without it.
			MockLundPump.CreatePump(port.emulator, 205, 5, vessel);
			IHandledRS232PortSession session = new AccBoxPortHandler().OpenPort(port, 57600);
			session.Open();
			try
			{
				// Waits up to 30 seconds for the catcher's event.
				Assert.IsTrue(catcher.connected.WaitOne(TimeSpan.FromSeconds(30)), "the pump was not found on the accessory box");
				LundPumpRPCUnit unit = new LundPumpRPCUnit(catcher.pump);
				unit.Open();
				DispenseListener listener = new DispenseListener();
				unit.AddListener(listener);

				// Asks for 10e-6 over 1.0. The exact volume returned must match the listener's
				// report to 1e-12, lie within 0.1e-6 of the request, and match the vessel within
				// 0.01e-6.
				double exactVolume = unit.Dispense(10e-6, 1.0);

				Assert.IsTrue(listener.ended.WaitOne(TimeSpan.FromSeconds(20)), "the dispense did not end");
				Assert.AreEqual(exactVolume, listener.dispensed, 1e-12);
				Assert.AreEqual(10e-6, exactVolume, 0.1e-6);
				// Gives the vessel's total half a second after the end event before it is
				// compared.
				Thread.Sleep(500);
				lock (vessel)
					Assert.AreEqual(exactVolume, vessel.injected, 0.01e-6);
			}
			finally
			{
				// The session closes before the emulator that serves its socket.
				session.Close();
				port.emulator.Close();
			}
		}

		[Test]
		public void TheSlowMoveButtonsStayDisabledForAnOlderFirmware()
		{
			// The domain is unloaded afterwards, so the device made inside it does not stay in
			// this domain's device list.
			AppDomain domain = AppDomain.CreateDomain("LundPump", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(SlowMoveButtons);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void SlowMoveButtons()
		{
			UserManagerProxy.InitCurrent(null);
			// Constructing the server device is enough for a client device to appear locally;
			// Single then requires exactly one.
			new LundPumpServerDevice(new OldUnit());
			LundPumpDevice pump = DeviceManager.Local.GetDevices().OfType<LundPumpDevice>().Single();
			// Find with true searches nested controls, and Single fails if the name is missing or
			// appears twice.
			using (LundPumpControlForm form = new LundPumpControlForm(pump))
				foreach (string name in new[] { "userSlowForwardButton", "userSlowBackButton" })
					Assert.IsFalse(form.Controls.Find(name, true).Single().Enabled, name + " is enabled");
		}

		[Test]
		public void TheThreadPitchButtonStaysDisabledForAUnitThatCannotSetIt()
		{
			AppDomain domain = AppDomain.CreateDomain("LundPump", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(ThreadPitchButton);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void ThreadPitchButton()
		{
			UserManagerProxy.InitCurrent(null);
			// Same unit as above: its CanSetRevolutionsPerMM is false.
			new LundPumpServerDevice(new OldUnit());
			LundPumpDevice pump = DeviceManager.Local.GetDevices().OfType<LundPumpDevice>().Single();
			Assert.IsFalse(pump.CanSetThreadPitch);
			using (LundPumpControlForm form = new LundPumpControlForm(pump))
				Assert.IsFalse(form.Controls.Find("buttonSetThreadPitch", true).Single().Enabled);
		}
	}
}
