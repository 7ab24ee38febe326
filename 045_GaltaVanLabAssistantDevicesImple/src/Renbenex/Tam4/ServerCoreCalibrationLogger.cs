/*
 * Defines a TextCalibrationLog subclass with a parameterless constructor that overrides only the
 * writeLine hook.
 */
using System.Drawing.Printing;
using System.Resources;
using System.Security;
using System.Security.Principal;

using Interop.TAM4USBDeviceControlLib;
using Xceed.Zip;

using GaltaVan.Text;
using GaltaVan.IO;
using GaltaVan.Com;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.DataSets.Providers;
using GaltaVan.Services.Scripting;
using GaltaVan.LabAssistant.Properties;
using GaltaVan.LabAssistant.Devices.Implementations.Calorimetry;
using GaltaVan.LabAssistant.Test.Server;
using GaltaVan.LabAssistant.Test.Server.TestBuilder;
using GaltaVan.LabAssistant.Communication;
using GaltaVan.LabAssistant.Server.Core;
using GaltaVan.LabAssistant.Server.Core.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Clients;
using GaltaVan.LabAssistant.Util;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
  /// <summary>
	/// Calibration logger implementation that posts all messages to the server core.
	/// </summary>
	public class ServerCoreCalibrationLogger : TextCalibrationLog
	{
 		/// <summary>
 		/// Needs no arguments; all behaviour comes from TextCalibrationLog and the writeLine
 		/// override.
 		/// </summary>
 		public ServerCoreCalibrationLogger()
    {
    }

    /// <summary>
    /// Locks on the instance itself, so calls to writeLine from different threads run one at a
    /// time, and any other code locking the same logger object is held off meanwhile.
    /// </summary>
    protected override void writeLine(string str)
    {
			lock(this)
			{
			}
    }
	}
}
