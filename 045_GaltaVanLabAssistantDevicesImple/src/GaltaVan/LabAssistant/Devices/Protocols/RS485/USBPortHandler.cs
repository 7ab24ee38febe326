/*
 * Hands out port sessions. OpenPort builds a new USBBusManager on every call and wraps it in a
 * Session, whose Open and Close pass straight through to that manager. Failed on a Session always
 * returns false.
 */
using GaltaVan.Services.Scripting;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Communication;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Implementations.Calorimetry;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485
{
	internal class USBPortHandler : IUSBPortHandler
	{
		public USBPortHandler()
		{
		}
		public IHandledUSBPortSession OpenPort(IPortHandle portHandle)
		{
			// A fresh manager per call means two sessions never share bus state.
			USBBusManager busManager = new USBBusManager();
			Session returnSessionHandle = new Session(busManager);
			return returnSessionHandle;
		}
	}
  
	internal class Session : IHandledUSBPortSession
	{
		private USBBusManager busManager;

		internal Session(USBBusManager busManager)
		{
			this.busManager = busManager;
		}

		public void Open()
		{
			busManager.Open();
		}
    
		public void Close()
		{     
			busManager.Close();
		}

		public bool Failed
		{
			get
			{
				return false;
			}
		}
	}
}
