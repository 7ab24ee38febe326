// Stand-in for the 3811 mass flow controller that these machines lack: it mixes a dry and a
// saturated gas flow to the relative humidity set, which it reaches with a time constant of 20 s
// (or follows a linear ramp), keeps its temperature at the target with a time constant of 60 s, and
// reports humidity, temperature and the two flows (fractions of its norm flow, their sum following
// the driver's control voltage, which it prints) every second, on the accessory box's stream bus.
using System;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace AccessoryBox
{
	public class MockMassFlow : StandInDevice
	{
		private const double HumidityTimeConstant = 20;
		private const double TemperatureTimeConstant = 60;
		private const double NormVoltage = 5;

		private double rh;
		private double totalFlow = 0.5;
		private double targetTemperature = 25;
		private double temperature = 25;
		private double timeLastReport;

		public MockMassFlow(TokenBus bus, int address, int idDevice)
			: base(bus, address, idDevice, typeof(MassFlowServer), CreateRPCInfo())
		{
		}

		public static MockMassFlow Create(AccBoxEmulator accBox, int address, int idDevice)
		{
			MockMassFlow massFlow = new MockMassFlow(accBox.StreamBus.AddClient(address), address, idDevice);
			accBox.AddRemoteDevice(massFlow);
			massFlow.start();
			return massFlow;
		}

		private static ExtensiveRPCInfo CreateRPCInfo()
		{
			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct = RPCIds.PID_TAM2_FLOWCONTROLLER;
			info.version = 0x10000;
			info.location = 1;
			info.rpcProtocolVersion = 0x10001;
			return info;
		}

		/// <summary>The relative humidity of the mixed flow, as a fraction.</summary>
		public double RH
		{
			get { lock (syncRoot) return rh; }
		}

		/// <summary>The total flow, as a fraction of the norm flow (the driver's control voltage over its norm voltage).</summary>
		public double TotalFlow
		{
			get { lock (syncRoot) return totalFlow; }
		}

		protected override void idle()
		{
			double now = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
			lock (syncRoot)
			{
				double dt = Step(now);
				rh += (setRH - rh) * (1 - Math.Exp(-dt / HumidityTimeConstant));
				temperature += (targetTemperature - temperature) * (1 - Math.Exp(-dt / TemperatureTimeConstant));
				if (rpc == null || !reporting || now - timeLastReport < 1)
					return;
				timeLastReport = now;
				rpc.Send("onRH", now, rh);
				rpc.Send("onTemperature", now, temperature);
				rpc.Send("OnMeasuredFlow", now, totalFlow * (1 - rh), totalFlow * rh);
			}
		}

		/// <summary>The controller's RPC server: the calls its driver makes and the reports it sends.</summary>
		private sealed class MassFlowServer : StandInServer
		{
			private readonly MockMassFlow owner;

			public MassFlowServer(MockRemoteDevice owner, ReceiverSocket receiver) : base(receiver, ((MockMassFlow)owner).syncRoot)
			{
				this.owner = (MockMassFlow)owner;
				this.owner.AddIdentityCalls(this);
				Asynchron("setModeFlowswitch", new[] { "int16", "indexMassflow" }, a => { });
				Asynchron("setModeMassflow", new[] { "int16", "indexDryMassflow", "int16", "indexSaturatedMassflow" }, a => { });
				this.owner.AddRHCalls(this);
				Asynchron("setVaporPressure", new[] { "float", "vaporPressureOverP0" }, a => { });
				Asynchron("setTotalMassflow", new[] { "float", "totalMassflow" }, a =>
				{
					this.owner.totalFlow = a.readFloat() / NormVoltage;
					Console.WriteLine("mass flow: total flow {0:0.000} of the norm flow", this.owner.totalFlow);
				});
				Asynchron("setFlowswitchInterval", new[] { "float", "interval" }, a => { });
				Asynchron("setTargetTemperature", new[] { "float", "temperature" }, a => this.owner.targetTemperature = a.readFloat());
				Asynchron("setTemperaturePID", new[] { "float", "p", "float", "i", "float", "d" }, a => { });
				Asynchron("setMassflowOutput", new[] { "int16", "ch", "float", "daOutput" }, a => { });
				Report("onTemperature", "temperature");
				Report("onRH", "rh");
				Report("OnMeasuredFlow", "flow1", "flow2");
				Report("onRampData", "timeLeft");
				Report("onRampEnded", "finalRH");
				this.owner.rpc = this;
			}
		}
	}
}
