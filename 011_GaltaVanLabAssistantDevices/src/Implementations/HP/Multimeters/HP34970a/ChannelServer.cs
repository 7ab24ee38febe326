/*
 * Serves channel-controller RPC calls for an HP 34970A. Each setter first records its values in
 * the channel's DataSet, or in the device's public DataSet for scan-wide settings. The function
 * and scaling setters also build SCPI command strings and send them over the device socket. Most
 * setters pause the running scan first, and only restartScan resumes it. The isScanPaused flag
 * makes sure PauseScan and ResumeScan each run only once per change of state. A DataSetException
 * is reported through Unexpected.exception and never thrown to the caller.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Com.Socket;
using GaltaVan.Com.Rpc;
using GaltaVan.Rpc;
using GaltaVan.DataSets;

using GaltaVan.Diagnostics;
using GaltaVan.Util;
using System.Text;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a {
	public class ChannelServer : ChannelControllerServerRPC {
		private HP34970AServerDevice device;
		private string idDevice;

		protected SocketProvider provider;
		protected ExtensiveRPCInfo rpcInfo;

		/// <summary>
		/// Only the scan state this object set is tracked here, so a pause or resume made elsewhere
		/// is not seen.
		/// </summary>
		private bool isScanPaused = false;

		internal ChannelServer(HP34970AServerDevice device, ReceiverSocket receiver):base(receiver) {
			this.device = device;
			this.idDevice = device.IdDevice;
			init();
		}

		private void init() {
		}

		#region ChannelController Members

		public ExtensiveRPCInfo getRPCInfo() {
			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct = HP34970AServerProduct.PID_SCPI_CHANNEL_CONTROLLER;
			info.version = 65536;
			info.rpcProtocolVersion = 65537;
			info.timeStart = device.getStartTime();
			return info;
		}
		
		/// <summary>
		/// Returns a new array one element longer, with str placed last; the input array is left
		/// unchanged.
		/// </summary>
		private static String[] Add(String[] array, String str) {
			String[] newArray = new String[array.Length + 1];
			int i = array.Length;
			while (--i >= 0)
				newArray[i] = array[i];
			newArray[array.Length] = str;
			return newArray;
		}
		/// <summary>
		/// Splits a function on ':', so "VOLT:DC" gives ["VOLT","DC"] and "A::B" gives
		/// ["A","","B"]. A trailing colon adds no empty word, and an empty string gives an empty
		/// array.
		/// </summary>
		private static String[] deColonFunction(String function) {
			String[] list = new String[0];
			for (int index = 0; index < function.Length; ) {
				int i = function.IndexOf(':', index);
				if (i < 0)
					i = function.Length;
				String str = function.Substring(index, i - index);
				list = Add(list, str);
				index = i + 1;
			}
			return list;
		}

		/// <summary>
		/// Calling it repeatedly sends PauseScan only on the first call until resumeScan clears the
		/// flag.
		/// </summary>
		private void toggleScanToPause() {
			if (!isScanPaused)
				device.PauseScan();
			isScanPaused = true;
		}
		private void resumeScan() {
			if (isScanPaused)
				device.ResumeScan();
			isScanPaused = false;
		}

		public override void setChannelName(int channel, string name) {
			try {
				DataSet data = device.InternalGetChannelData(channel);
				data.setString("name",name);
			} catch (GaltaVan.DataSets.DataSetException ex) {
				GaltaVan.Util.Unexpected.exception(ex);
			}
		}
		/// <summary>
		/// Writes ' ' before the first parameter and ',' before later ones, then always returns
		/// false, so the caller's flag turns false after the first use. Passing "" writes only the
		/// separator.
		/// </summary>
		private bool appendParameter(StringBuilder buff,String parameter,bool firstParameter) {
			if (firstParameter)
				buff.Append(' ');
			else
				buff.Append(',');
			buff.Append(parameter);
			return false;
		}
		/// <summary>
		/// The DataSet is updated before the function is checked, so an unknown function is still
		/// stored and leaves the scan paused.
		/// </summary>
		public override void setChannelFunction(int channel,String function,double range,double resolution) {
			toggleScanToPause();
			try {
				DataSet data = device.InternalGetChannelData(channel);
				data.setString("function",function);
				data.setFloat("range",range);
				data.setFloat("resolution",resolution);
				String[] words = deColonFunction(function);
				// For VOLT and CURR, words[1] is read without a check, so those functions must
				// carry a second word such as DC or AC.
				String fn = words[0];
				bool isAuto=Double.IsNaN(range);
				StringBuilder buff = new StringBuilder();
				buff.Append("CONF:");
				bool firstParameter = true;
				bool needsRange = true;
				bool needsResolution = false;
				bool needsNPLC = true; // Needed for fn.equals("VOLT") || fn.equals("CURR") || fn.equals("RES")
				// Traced example for "VOLT:DC", range NaN, channel 101: the code sends
				// "CONF:VOLT:DC AUTO,(@101)" and then "SENSE:VOLT:NPLC <resolution>,(@101)".
				if(fn.Equals("VOLT") || fn.Equals("CURR")) {
					buff.Append(function);
					if( words[1].Equals("AC") )
						needsNPLC = false; // NPLC needed only for DC (default constructor)
				}else if(fn.Equals("RES")) {
					buff.Append(function);
				}else if(fn.Equals("FRES")) {
					buff.Append(function);
				}else if(fn.Equals("FREQ")) {
					needsResolution=false;
					needsNPLC = false;
					buff.Append(function);
				}else if(fn.Equals("PER")) {
					needsResolution=false;
					needsNPLC = false;
					buff.Append(function);
				}else if(fn.Equals("TEMP")) {
					needsRange = false;
					needsResolution = false;
					needsNPLC = false;
					buff.Append("TEMP");
					String type = words[1];
					firstParameter = appendParameter(buff,type,firstParameter);
					if(type.Equals("TC")) {
						firstParameter = appendParameter(buff,words[2],firstParameter);
					}else if(type.Equals("THER")) {
						firstParameter = appendParameter(buff,words[2],firstParameter);
					}else if(type.Equals("RTD")) {
						firstParameter = appendParameter(buff,"DEF",firstParameter);
					}else if(type.Equals("FRTD")) {
						firstParameter = appendParameter(buff,"DEF",firstParameter);
					}else {
						Console.WriteLine( "Unknown \"type\" at");// $NON-NLS-1$
						return;
					}
				}else {
					Console.WriteLine( "Unknown \"fn\" at" );// $NON-NLS-1$
					return;
				}
			
				// needsResolution starts false and no branch sets it true, so as the code stands
				// the CONF command carries only the range, or AUTO when range is NaN.
				if(needsRange) {
					firstParameter = appendParameter(buff,"",firstParameter);
					if(isAuto)
						buff.Append("AUTO");
					else
						GaltaVan.Util.NumberConvert.AppendDouble(buff, range);
					if(needsResolution) {
						firstParameter = appendParameter(buff,"",firstParameter);
						GaltaVan.Util.NumberConvert.AppendDouble(buff, resolution);
					}
				}
			
				firstParameter = appendParameter(buff,"(@",firstParameter);
				buff.Append(channel);
				buff.Append(')');
				SCPIServerDevice.SCPIServerDeviceSocket socket = this.device.DeviceSocket;
				socket.sendCommand(buff.ToString());
			
				// The NPLC value sent is the resolution argument. It is sent for RES and FRES and
				// for every VOLT or CURR function except AC; FREQ, PER and TEMP turn it off.
				if(needsNPLC) {
					//Sending another command because time is unknown to this command (SCPI)
					buff = new StringBuilder();
					buff.Append("SENSE:");
					buff.Append(fn);
					buff.Append(":NPLC ");
					NumberConvert.AppendDouble(buff, resolution);
					buff.Append(",(@");
					buff.Append(channel);
					buff.Append(')');
					socket.sendCommand(buff.ToString());
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
		public override void setChannelDelay(int channel,double delay) {
		}
		/// <summary>
		/// Builds a unit of at most 5 characters from [A-Z0-9_]. Lowercase letters are uppercased,
		/// and a degree or ordinal sign as the first character becomes '#'. Any other character is
		/// written as '_' and ends the unit. Examples: "mV/s" becomes "MV_", "voltage" becomes
		/// "VOLTA".
		/// </summary>
		private String fixUnit(String unit) {
			StringBuilder buff = new StringBuilder();
			for(int i=0; i<unit.Length; ++i) {
				char c = unit[i];
				// All uppercase letters, standard 0-9 and _ are OK
				if((c>='A' && c<='Z') || c=='_' || (c>='0' && c<='9'))
					buff.Append(c);
				else if(c>='a' && c<='z') // All lowercase letters...
					buff.Append((char)(c-('a'-'A'))); // ...modified to same uppercase char
				else if(buff.Length==0 && (c==0xb0 || c==0xba)) //°,º
					buff.Append('#');
				else {
					buff.Append('_');
					break;
				}
				if(buff.Length>=5)
					break;
			}
			return buff.ToString();
		}
		public override void setChannelScaling(int channel,double gain,double offset,String unit) {
			// An empty unit is treated like null: it is stored as null and no UNIT command is
			// sent.
			if(unit!=null && unit.Length==0)
				unit=null;
			toggleScanToPause();
			try {
				DataSet data = device.InternalGetChannelData(channel);
				data.setFloat("gain",gain);
				data.setFloat("offset",offset);
				data.setString("unit",unit);

				SCPIServerDevice.SCPIServerDeviceSocket socket = device.DeviceSocket;
				// gain and offset use invariant-culture double-to-string formatting, so the
				// decimal separator is always a point.
				socket.sendCommand("CALC:SCALE:GAIN "+gain.ToString(System.Globalization.CultureInfo.InvariantCulture)+",(@"+channel+")");
				socket.sendCommand("CALC:SCALE:OFFSET "+offset.ToString(System.Globalization.CultureInfo.InvariantCulture)+",(@"+channel+")");
				if(unit!=null) {
					string fixedUnit = fixUnit(unit);
					socket.sendCommand("CALC:SCALE:UNIT '"+fixedUnit+"',(@"+channel+")");
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}

		public override void setChannelScalingEnabled(int channel,bool enabled) {
			toggleScanToPause();
			try {
				DataSet data = device.InternalGetChannelData(channel);
				data.setBoolean("scalingEnabled",enabled);
				SCPIServerDevice.SCPIServerDeviceSocket socket = device.DeviceSocket;
				// Example: enabling channel 101 sends "CALC:SCALE:STATE ON,(@101)".
				socket.sendCommand("CALC:SCALE:STATE "+(enabled?"ON":"OFF")+",(@"+channel+")");
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
		/// <summary>
		/// Only the DataSet flag changes here; no SCPI command is sent, and the scan stays paused
		/// until restartScan.
		/// </summary>
		public override void setScanInclude(int channel,bool include) {
			toggleScanToPause();
			try {
				DataSet data = device.InternalGetChannelData(channel);
				data.setBoolean("scan", include);
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
		/// <summary>
		/// Unlike the other setters, this one does not pause the scan.
		/// </summary>
		public override void setScanAlways(Boolean enable) {
			try {
				DataSet data = device.getPublicData();
				data.setBoolean("scanAlways", enable);
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
		public override void setTrigTimer(Double trigTimer) {
			try {
				toggleScanToPause();
			
				DataSet data = device.getPublicData();
				data.setFloat("trigTimer",trigTimer);
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
		/// <summary>
		/// Resumes the scan only if this object paused it earlier.
		/// </summary>
		public override void restartScan() {
			resumeScan();
		}

		public override String GetIdDevice() {
			return this.idDevice;
		}
		#endregion
	}
}
