// Stand-in for what the accessory box's humidity instruments that these machines lack (the 3811 mass
// flow, the 3814's peristaltic pump) have alike, on the box's stream bus: their identity (info and
// type), the switch of their reports, and the humidity set point or its linear ramp, with the calls
// that their drivers make for them.
using System;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace AccessoryBox
{
	public abstract class StandInDevice : MockRemoteDevice
	{
		protected readonly object syncRoot = new object();
		protected StandInServer rpc;
		protected bool reporting;
		protected double setRH;
		private string info;
		private string type = "";
		private double rampStart, rampEnd, rampDuration, rampTime = -1;
		private double lastStep = double.NaN;

		protected StandInDevice(TokenBus bus, int address, int idDevice, Type serverType, ExtensiveRPCInfo rpcInfo)
			: base(bus, address, serverType, rpcInfo)
		{
			info = "adr:" + address + ",devId:" + idDevice + ",sn:" + idDevice;
			IdleInterval = TimeSpan.FromMilliseconds(250);
		}

		/// <summary>The seconds since the last step (at most 10), with the ramp moved on by them and its
		/// report sent. Called under the lock.</summary>
		protected double Step(double now)
		{
			double dt = double.IsNaN(lastStep) ? 0 : Math.Min(now - lastStep, 10);
			lastStep = now;
			if (rampTime >= 0)
			{
				rampTime += dt;
				double f = Math.Min(1, rampTime / rampDuration);
				setRH = rampStart + f * (rampEnd - rampStart);
				if (f >= 1)
					rampTime = -1;
				if (rpc != null)
					rpc.Send(f >= 1 ? "onRampEnded" : "onRampData", now, f >= 1 ? setRH : rampDuration - rampTime);
			}
			return dt;
		}

		/// <summary>The calls of the instrument's identity and its reports' switch, its first calls.</summary>
		internal void AddIdentityCalls(StandInServer server)
		{
			server.Synchron("readInfo", "TStr", new[] { "int16", "board" }, a => info);
			server.Synchron("writeInfo", "void", new[] { "int16", "board", "TStr", "info" }, a => { a.readInt16(); info = a.readString(); return null; });
			server.Synchron("readType", "TStr", new[] { "int16", "board" }, a => type);
			server.Synchron("writeType", "void", new[] { "int16", "board", "TStr", "info" }, a => { a.readInt16(); type = a.readString(); return null; });
			server.Asynchron("setReportEnable", new[] { "TStr", "name", "bool", "enable" }, a => { a.readString(); reporting = a.readBoolean(); });
		}

		/// <summary>The calls of the humidity set point and its ramp.</summary>
		internal void AddRHCalls(StandInServer server)
		{
			server.Asynchron("setRH", new[] { "float", "rh" }, a => { setRH = a.readFloat(); rampTime = -1; });
			server.Asynchron("startRHRamp", new[] { "float", "start", "float", "end", "float", "duration" }, a =>
			{
				rampStart = a.readFloat();
				rampEnd = a.readFloat();
				rampDuration = Math.Max(1, a.readFloat());
				rampTime = 0;
			});
			server.Asynchron("stopRHRamp", new string[0], a => rampTime = -1);
		}
	}
}
