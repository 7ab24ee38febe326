/*
 * Serves channel-controller RPC calls for a 34401A multimeter. Each call stores the new setting in
 * the device's single channel data set and turns it into SCPI commands sent over the device
 * socket. Calls that reconfigure the meter first pause the device's polling scan through
 * toggleScanToPause. The scan stays paused until restartScan clears that pause.
 */
using System;
using System.Globalization;
using System.Text;

using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a {
public class ChannelServer : ChannelControllerServerRPC {

private  HP34401AServerDevice device;

private string idDevice;

protected  SocketProvider provider;

protected ExtensiveRPCInfo rpcInfo;

/// <summary>
/// Set once this server has paused the device. Repeated setting calls therefore raise the device's
/// scan inhibit counter only once, and a resume lowers it only if it was raised.
/// </summary>
private  bool isScanPaused=false;

internal ChannelServer(HP34401AServerDevice device, ReceiverSocket receiver) : base(receiver) {
	this.device = device;
	this.idDevice = device.IdDevice;
	this.init();
}
void init() {
}

public  ExtensiveRPCInfo getRPCInfo()
{
	ExtensiveRPCInfo tmp = new ExtensiveRPCInfo();
	// Same value as PID_SCPI_CHANNEL_CONTROLLER in HP34401AServerProduct.
	tmp.idProduct = 0x3001;
	tmp.version = 0x010000;
	tmp.rpcProtocolVersion = 0x010001;
	tmp.timeStart = this.device.getStartTime();
	return tmp;
}

/// <summary>
/// Returns a new array one element longer, with str last. Building n parts this way copies O(n²)
/// elements.
/// </summary>
static string[] Add(string[] array,string str) {
    string[] newstr=new string[array.Length+1];
    {int i=array.Length;while(--i>=0) {
	newstr[i]=array[i];
    }}
    newstr[array.Length]=str;
    return newstr;
}

/// <summary>
/// Splits on ':', e.g. "VOLT:AC" gives {"VOLT","AC"}. A trailing colon adds no empty part, but a
/// leading or doubled colon does. An empty string yields an empty array.
/// </summary>
static string[] deColonFunction(string function) {
    string [] _fn=new string[ 0];
    for(int i=0;i<function.Length;) {
	int fnend=function.IndexOf(':',i);
	if(fnend<0) fnend=function.Length;
	string str= function.Substring(i,fnend-i);
	_fn=Add( _fn,str);
	i=fnend+1;
    }
    return _fn;
    } //end deColonFunction


/// <summary>
/// Only the first call after a resume reaches device.pauseScan.
/// </summary>
void toggleScanToPause() {
	if (! this.isScanPaused) {
		this.device.pauseScan();
	} 
	this.isScanPaused = true;
}

/// <summary>
/// The device restarts its scan once its inhibit counter is back to zero and a scan was running.
/// </summary>
void resumeScan() {
	if (this.isScanPaused) {
		this.device.resumeScan();
	}
	this.isScanPaused = false;
}

/// <summary>
/// The channel index is not used because there is one channel data set. Only the stored name
/// changes, and no command is sent.
/// </summary>
public override void setChannelName(int channel, string name) {
    try
	{
	DataSet _data=device.getChannelData();
	_data.setString("name", name);
    } catch (DataSetException dsex) {
	Unexpected.exception(dsex);
    }
}

        /// <summary>
        /// Writes a space before the first parameter and a comma before later ones. Returning false
        /// lets the caller feed the result back as firstParameter.
        /// </summary>
        private bool appendParameter(StringBuilder buff, string parameter, bool firstParameter) {
            if (firstParameter) {
                buff.Append(' ');
            } else {
                buff.Append(',');
            }
            buff.Append(parameter);
            return false;
        }
		
	public override void setChannelFunction(int channel, 
	    string function,double range,double resolution) {
	// Raising the inhibit counter stops the poller's READ? queries while the meter is
	// reconfigured.
	this.toggleScanToPause();
	try {
	    DataSet channelData = this.device.getChannelData();
	    channelData.setString("function", function);
	    channelData.setFloat("range", range);
	    channelData.setFloat("resolution", resolution);
	    string[] fnParts = deColonFunction(function);
	    string fn = fnParts[0];
	    // A NaN range means autorange. For example, ("VOLT:DC", NaN, 10) sends "CONF:VOLT:DC DEF",
	    // then "SENSE:VOLT:RANGE:AUTO ON", then "SENSE:VOLT:NPLC 10".
	    bool autoRange = Double.IsNaN(range);
	    StringBuilder cmd = new StringBuilder();
	    cmd.Append("CONF:");
	    bool hasRange = true;
	    bool hasNplc = true;
	    bool firstParameter = true;
	    if (fn.Equals("VOLT") || fn.Equals("CURR")) {
		cmd.Append(function);
		// AC functions take no NPLC. "VOLT:AC" with range 10 sends only the CONF command and
		// RANGE:AUTO OFF.
		if (fnParts.Length > 1 && fnParts[1].Equals("AC")) {
		    hasNplc = false;
		}
	    } else if (fn.Equals("RES") || fn.Equals("FRES")) {
		cmd.Append(function);
	    } else if (fn.Equals("FREQ") || fn.Equals("PER")) {
		cmd.Append(function);
		hasNplc = false;
	    } else if (fn.Equals("CONT") || fn.Equals("DIOD")) {
		cmd.Append(function);
		hasRange = false;
		hasNplc = false;
	    } else {
		// An unknown first part sends nothing. The settings above are already stored, and the scan
		// stays paused until restartScan.
		Console.WriteLine("Unknown \"fn\" at");
		return;
	    }
	    if (hasRange) {
		// The empty parameter only writes the separator space before DEF or the range value.
		firstParameter = appendParameter(cmd, "", firstParameter);
		if (autoRange) {
		    cmd.Append("DEF");
		} else {
		    NumberConvert.AppendDouble(cmd, range);
		}
	    }
	    SCPIServerDevice.SCPIServerDeviceSocket tmpS=device.DeviceSocket;
	    tmpS.sendCommand(cmd.ToString());
	    if (hasRange) {
		tmpS.sendCommand("SENSE:" + fn + ":RANGE:AUTO " + (autoRange ? "ON" : "OFF"));
	    }
	    if (hasNplc) {
		StringBuilder nplcCmd = new StringBuilder();
		nplcCmd.Append("SENSE:").Append(fn).Append(":NPLC ");
		// The resolution argument is sent as the NPLC integration time.
		NumberConvert.AppendDouble(nplcCmd, resolution);
		tmpS.sendCommand(nplcCmd.ToString());
	    }
        } catch (DataSetException dsex) {
	    Unexpected.exception(dsex);
	}
	}

public override void setChannelDelay(int channel, double delay) {
}


private string fixUnit(string unit) {
	StringBuilder newUnit = new StringBuilder();
	for (int i = 0; i < unit.Length; i++) {
		char c = unit[i];
		if((c >= 'A' && c <= 'Z') || (c == '_') ||(c >= '0' && c <= '9')) {
			newUnit.Append(c);
		} else if(c >= 'a' && c <= 'z') {
			newUnit.Append((char)( c - 'a'+ 'A'));
		} else {
			if((newUnit.Length == 0) && ((c == 176) || (c == 186))) {
				newUnit.Append('#');
			} else {
				newUnit.Append('_');
				break;
			}
		}
		if(newUnit.Length >= 5)
			break;
	}
	return newUnit.ToString();
}

public override void setChannelScaling(int channel, double gain, double offset, string unit) {
	// An empty unit is stored as null, the same as no unit.
	if (unit != null && unit.Length == 0) {
		unit = null;
	}
	this.toggleScanToPause();
	try {
	    DataSet channelData = this.device.getChannelData();
	    channelData.setFloat("offset", offset);
	    channelData.setString("unit", unit);
	    SCPIServerDevice.SCPIServerDeviceSocket tmpS=device.DeviceSocket;
	    // The invariant culture keeps the decimal separator a period whatever the host locale is.
	    tmpS.sendCommand("CALC:NULL:OFFSET "+offset.ToString(CultureInfo.InvariantCulture));
	} catch (DataSetException e) {
	    Unexpected.exception(e);
	}
}


public override void setChannelScalingEnabled(int channel, bool enabled) {
	this.toggleScanToPause();
	try {
	    DataSet channelData = this.device.getChannelData();
	    channelData.setBoolean("scalingEnabled", enabled);
	    SCPIServerDevice.SCPIServerDeviceSocket tmpS=device.DeviceSocket;
	    tmpS.sendCommand("CALC:STATE "+(enabled?"ON":"OFF"));
	} catch (DataSetException e) {
	    Unexpected.exception(e);
	}
}

public override void setScanInclude(int channel, bool include) {
	this.toggleScanToPause();
	try {
	    DataSet channelData = device.getChannelData();
	    // Only the stored flag changes. startScan reads "scan" and sends its trigger setup only
	    // when the flag is true.
	    channelData.setBoolean("scan", include);
	} catch (DataSetException e) {
	    Unexpected.exception(e);
	}
}

public override void setScanAlways(bool enable) {
    try {
	DataSet publicData = device.getPublicData();
	publicData.setBoolean("scanAlways", enable);
    } catch (DataSetException e) {
	Unexpected.exception(e);
    }
}


public override void setTrigTimer(double trigTimer) {
	// do nothing no triggering yet for 34401a
}

/// <summary>
/// Lifts this server's pause so the device can restart its scan.
/// </summary>
public override void restartScan() {
	this.resumeScan();
}

public override string GetIdDevice()
	{
	return idDevice;
	}

}
}
