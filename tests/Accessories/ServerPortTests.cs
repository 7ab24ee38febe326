extern alias tamairserver;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.Device;
using SerialInstruments;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The server's ports as it finds them here: a serial port COM&lt;n&gt; is the file of that name in
	/// the working folder, where the port opens; an FTDI USB adapter (an FTDI&lt;n&gt; link there, which
	/// the native port library's stand-in lists) is found by the port monitor, which opens the CompoWay
	/// bus on it once, so that the TAM Air thermostat's controller on that line becomes a device.
	/// </summary>
	public class ServerPortTests
	{
		[Test]
		public void AComPortIsTheFileOfItsNameInTheWorkingFolder()
		{
			File.WriteAllText("COM97", "");
			try
			{
				CollectionAssert.Contains(new PortManager().GetAvailableComPorts(), 96);
			}
			finally
			{
				File.Delete("COM97");
			}
		}

		[Test]
		public void TheThermostatOnAnFTDIAdapterBecomesADevice()
		{
			AppDomain domain = AppDomain.CreateDomain("FTDIThermostat", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(ThermostatOnAdapter);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		[Test]
		public void AUSBHandlerIsSelectedForAPortByItsHandleOrKey()
		{
			PortManager portManager = new PortManager();
			USBHandler usb = new USBHandler();
			RegisteredPortHandler registered = portManager.AddHandler("USB", usb, "USB Bus");
			portManager.Open();
			portManager.SelectHandler(new ComPortHandle(90), registered);
			portManager.SelectHandlerByKey(new ComPortHandle(91), "USB");
			Assert.AreEqual(2, usb.Sessions);
			portManager.SelectHandler(new ComPortHandle(90), null);
			Assert.AreEqual(1, usb.Sessions);
			portManager.Close();
		}

		private class USBHandler : IUSBPortHandler, IHandledUSBPortSession
		{
			public int Sessions;
			public IHandledUSBPortSession OpenPort(IPortHandle port) { return this; }
			void IHandledUSBPortSession.Open() { Sessions++; }
			void IHandledUSBPortSession.Close() { Sessions--; }
			public bool Failed { get { return false; } }
		}

		private static volatile bool stopping;

		/// <summary>Answers the controller's frames on the line until the test stops and the port has closed.</summary>
		private static void Answer(Terminal line, CompoWayThermostat controller)
		{
			List<byte> frame = new List<byte>();
			bool bccNext = false;
			byte[] buffer = new byte[256];
			while (!stopping)
			{
				int n;
				try
				{
					n = line.Read(buffer, 0, buffer.Length);
				}
				catch (IOException)
				{
					// The server's end of the line is closed.
					Thread.Sleep(100);
					continue;
				}
				for (int i = 0; i < n; i++)
				{
					byte b = buffer[i];
					if (b == 0x02 && !bccNext)
						frame.Clear();
					frame.Add(b);
					if (bccNext)
					{
						byte[] answer = controller.AnswerFrame(frame.ToArray());
						frame.Clear();
						if (answer != null)
							line.Write(answer, 0, answer.Length);
					}
					bccNext = !bccNext && b == 0x03;
				}
			}
		}

		private static void ThermostatOnAdapter()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			tamairserver::LabAssistantServerAddOn.Initialize();
			Terminal line = Terminal.Open("FTDI97");
			Thread answering = new Thread(() => Answer(line, new CompoWayThermostat()));
			answering.Start();
			PortManager portManager = new PortManager();
			FTDIPortMonitor monitor = new FTDIPortMonitor(portManager);
			monitor.RegisterPortHandler("USB TO RS-422/485 ADAPTER",
				portManager.AddHandler(null, PortHandlerManager.CompoWay485PortHandler, "CompoWay 485 Bus"));
			portManager.Open();
			monitor.Open();
			try
			{
				DateTime end = DateTime.Now.AddSeconds(30);
				TAMAirThermostatDevice thermostat;
				while ((thermostat = DeviceManager.Local.GetDevices().OfType<TAMAirThermostatDevice>().FirstOrDefault()) == null)
				{
					Assert.Less(DateTime.Now, end, "no thermostat came from the controller on the adapter");
					Thread.Sleep(200);
				}
				// The adapter's bus stays open: the thermostat is not lost and made again.
				Thread.Sleep(3000);
				CollectionAssert.Contains(DeviceManager.Local.GetDevices(), thermostat);
			}
			finally
			{
				monitor.Close();
				portManager.Close();
				stopping = true;
				File.Delete("FTDI97");
				answering.Join(5000);
			}
		}
	}
}
