using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.Tests.Tam3
{
	public class PreThermostatCheckerTests
	{
		/// <summary>
		/// The thermostat's views check its pre-thermostat alarms on a timer, whose exception ends
		/// the client under Mono: a thermostat whose server is gone is checked again at the next tick.
		/// </summary>
		[Test]
		public void TheAlarmCheckOfAThermostatWhoseServerIsGoneEndsQuietly()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			TcpClientChannel channel = new TcpClientChannel("PreThermostatCheckerTests", null);
			ChannelServices.RegisterChannel(channel, false);
			try
			{
				TAM3ThermostatDevice device = (TAM3ThermostatDevice)Activator.GetObject(
					typeof(TAM3ThermostatDevice), "tcp://127.0.0.1:" + port + "/thermostat");
				using (Control owner = new Control())
					PreThermostatAlarmForm.CreateChecker(device, owner).Check();
			}
			finally
			{
				ChannelServices.UnregisterChannel(channel);
			}
		}
	}
}
