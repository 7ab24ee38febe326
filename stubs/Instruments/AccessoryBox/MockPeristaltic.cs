// Stand-in for the 3814 flow mix's triple peristaltic pump that these machines lack, on the accessory
// box's stream bus. Each pump runs at the control voltage the driver gives it (10 V is the driver's
// norm flow, 200 ml/h): under automatic control the dry and saturated pumps share the total flow by
// the humidity set (or a linear ramp), and a referenced pump runs at its ratio of the total flow; a
// pump outside that runs at the voltage set for it (manual control sets all three so). A pump that
// the driver inhibits takes its direction from its own panel (forward), the others run forward.
// It adds up each pump's volume, reports the humidity of the dry and saturated pumps' mix every
// second and prints each pump's voltage, flow, direction and volume pumped when they change, and
// every 10 s while a pump runs.
using System;
using System.Linq;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace AccessoryBox
{
	public class MockPeristaltic : StandInDevice
	{
		private const double NormVoltage = 10;
		private const double NormFlow = 200;

		private int dry = 0, saturated = 1, reference = -1;
		private int mixDry = 0, mixSaturated = 1;
		private double ratio = 1;
		private double totalVoltage;
		private readonly double[] outputs = new double[3];
		private readonly bool[] inhibited = new bool[3];
		private readonly double[] volumes = new double[3];
		private double timeLastReport, timeLastPrint;
		private string lastState;

		public MockPeristaltic(TokenBus bus, int address, int idDevice, int slot)
			: base(bus, address, idDevice, typeof(PeristalticServer), CreateRPCInfo(slot))
		{
		}

		public static MockPeristaltic Create(AccBoxEmulator accBox, int address, int idDevice, int slot)
		{
			MockPeristaltic pump = new MockPeristaltic(accBox.StreamBus.AddClient(address), address, idDevice, slot);
			accBox.AddRemoteDevice(pump);
			pump.start();
			return pump;
		}

		private static ExtensiveRPCInfo CreateRPCInfo(int slot)
		{
			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct = RPCIds.PID_TAM2_TRIPLE_PERISTALTIC;
			info.version = 0x10000;
			info.location = 1;
			info.slot = slot;
			info.rpcProtocolVersion = 0x10001;
			return info;
		}

		/// <summary>A pump's flow, in ml/h.</summary>
		public double Flow(int pump)
		{
			lock (syncRoot)
				return Voltage(pump) * NormFlow / NormVoltage;
		}

		/// <summary>The volume a pump has pumped, in ml.</summary>
		public double Volume(int pump)
		{
			lock (syncRoot)
				return volumes[pump];
		}

		private double Voltage(int pump)
		{
			if (pump == dry)
				return totalVoltage * (1 - setRH);
			if (pump == saturated)
				return totalVoltage * setRH;
			if (pump == reference)
				return totalVoltage * ratio;
			return outputs[pump];
		}

		private string State()
		{
			return string.Join("; ", Enumerable.Range(0, 3).Select(i => string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"pump {0}: {1:0.00} V, {2:0.0} ml/h, {3}, {4:0.000} ml pumped", i + 1, Voltage(i), Voltage(i) * NormFlow / NormVoltage,
				inhibited[i] ? "forward (set on the pump)" : "forward", volumes[i])));
		}

		protected override void idle()
		{
			double now = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
			lock (syncRoot)
			{
				double dt = Step(now);
				for (int i = 0; i < 3; i++)
					volumes[i] += Voltage(i) * NormFlow / NormVoltage * dt / 3600;
				string speeds = string.Join(",", Enumerable.Range(0, 3).Select(i => Voltage(i) + (inhibited[i] ? "i" : "")));
				if (speeds != lastState || (now - timeLastPrint >= 10 && Enumerable.Range(0, 3).Any(i => Voltage(i) > 0)))
				{
					lastState = speeds;
					timeLastPrint = now;
					Console.WriteLine(State());
				}
				if (rpc == null || !reporting || now - timeLastReport < 1)
					return;
				timeLastReport = now;
				double mix = Voltage(mixDry) + Voltage(mixSaturated);
				rpc.Send("onRH", now, mix > 0 ? Voltage(mixSaturated) / mix : 0);
			}
		}

		/// <summary>The pump's RPC server: the calls its driver makes and the reports it sends.</summary>
		private sealed class PeristalticServer : StandInServer
		{
			private readonly MockPeristaltic owner;

			public PeristalticServer(MockRemoteDevice owner, ReceiverSocket receiver) : base(receiver, ((MockPeristaltic)owner).syncRoot)
			{
				this.owner = (MockPeristaltic)owner;
				this.owner.AddIdentityCalls(this);
				Asynchron("setReferencedAliteaConfig", new[] { "int16", "indexDry", "int16", "indexSaturated", "int16", "indexReference" }, a => Configure(a.readInt16(), a.readInt16(), a.readInt16()));
				Asynchron("setAliteaConfig", new[] { "int16", "indexDry", "int16", "indexSaturated" }, a => Configure(a.readInt16(), a.readInt16(), -1));
				Asynchron("setAliteaReferenceRatio", new[] { "float", "ratio" }, a => this.owner.ratio = a.readFloat());
				this.owner.AddRHCalls(this);
				Asynchron("setTotalFlow", new[] { "float", "totalFlow" }, a => this.owner.totalVoltage = Math.Max(0, Math.Min(NormVoltage, a.readFloat())));
				Asynchron("setAliteaOutput", new[] { "int16", "ch", "float", "voltageOutput" }, a =>
				{
					int ch = a.readInt16();
					float voltage = a.readFloat();
					if (ch >= 0 && ch < 3)
						this.owner.outputs[ch] = Math.Max(0, Math.Min(NormVoltage, voltage));
				});
				Asynchron("setAliteaInhibit", new[] { "int16", "ch", "bool", "inhibit" }, a =>
				{
					int ch = a.readInt16();
					bool inhibit = a.readBoolean();
					for (int i = 0; i < 3; i++)
						if (ch == -1 || ch == i)
							this.owner.inhibited[i] = inhibit;
				});
				Report("onRH", "rh");
				Report("onRampData", "timeLeft");
				Report("onRampEnded", "finalRH");
				this.owner.rpc = this;
			}

			/// <summary>The pumps under automatic control: -1 for dry and saturated leaves all three to their own voltages.</summary>
			private void Configure(int dry, int saturated, int reference)
			{
				owner.dry = dry;
				owner.saturated = saturated;
				owner.reference = reference;
				if (dry >= 0 && saturated >= 0 && dry < 3 && saturated < 3)
				{
					owner.mixDry = dry;
					owner.mixSaturated = saturated;
				}
			}
		}
	}
}
