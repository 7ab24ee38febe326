/*
 * Abstract base for HP multimeter SCPI server devices. It relies on subclasses to map a channel
 * index to a channel id and to that channel's DataSet. On top of that it offers channel names and
 * an angle-bracketed id string.
 */
using System;
using System.Net.Sockets;

using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

using GaltaVan.LabAssistant.Server.Server;

using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.Com.Rpc;
using GaltaVan.Rpc;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters {
	public abstract class HPMultimeterServerDevice : SCPIServerDevice, IHPMultimeterServerDevice, IServerDeviceBase {

        protected HPMultimeterServerDevice(String idDeviceProduct, SocketProvider socketProvider)
            : base(idDeviceProduct, socketProvider)
        {
		}
		/// <summary>
		/// Internal wrapper so that classes in this assembly, such as ChannelServer and the device
		/// implementation, can reach the protected abstract lookup.
		/// </summary>
		internal DataSet InternalGetChannelData(int chIndex) {
			return GetChannelData(chIndex);
		}
		protected abstract int GetChannelId(int chIndex);
		protected abstract DataSet GetChannelData(int chIndex);
		/// <summary>
		/// Returns null when the subclass has no DataSet for the index or when reading "name"
		/// throws; in the second case the exception is reported first.
		/// </summary>
		protected string GetChannelName(int chIndex) {
			DataSet data = GetChannelData(chIndex);
			if (data != null) {
				try {
					return data.getString("name");
				} catch (DataSetException ex) {
					Unexpected.exception(ex);
				}
			}
			return null;
		}
		/// <summary>
		/// Example: a channel id of 101 gives "&lt;101&gt;".
		/// </summary>
		public virtual string GetChannelIDString(int chIndex) {
			return "<" + GetChannelId(chIndex) + ">";
		}
	}
}
