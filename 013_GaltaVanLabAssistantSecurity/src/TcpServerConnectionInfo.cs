/*
 * Concrete connection description for a server reached over TCP by host name and remoting port. It
 * converts to a data set that ServerConnectionInfo.FromDataSet reads back, to a remoting URL built
 * from a process-wide protocol prefix, and to serialization data. Equality uses server ids when
 * both are known and falls back to host and port otherwise, so a connection entered by host name
 * can match one later found with an id.
 */
using System;
using System.Text;
using GaltaVan.DataSets;
using System.Runtime.Serialization;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Class that describes a TCP server connection.
	/// </summary>
	[Serializable]
	public class TcpServerConnectionInfo : ServerConnectionInfo		
	{
		public const int DefaultBinarySocketsPort = 27200;
		public const int DefaultRemotingPort = 8085;

        /// <summary>
        /// Empty means unset; GetRemotingUrl refuses to build URLs until the setter has stored a
        /// prefix.
        /// </summary>
        static string protocolPrefix = "";

		string hostName;
		int remotingPort;

		/// <summary>
		/// The host name doubles as display name, the id is ServerId.Empty and the port is
		/// DefaultRemotingPort.
		/// </summary>
		public TcpServerConnectionInfo(string hostName)
			: base(hostName, ServerId.Empty)
		{
			this.hostName = hostName;
			this.remotingPort = DefaultRemotingPort;
		}

		public TcpServerConnectionInfo(string displayName, ServerId serverId, string hostName)
			: base(displayName, serverId)
		{
			this.hostName = hostName;
			this.remotingPort = DefaultRemotingPort;
		}

		public TcpServerConnectionInfo(string displayName, ServerId serverId, string hostName, int remotingPort)
			: base(displayName, serverId)
		{
			this.hostName = hostName;
			this.remotingPort = remotingPort;
		}

		/// <summary>
		/// Deserialization constructor.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected TcpServerConnectionInfo(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.hostName = info.GetString("hostName");
			this.remotingPort = info.GetInt32("remotingPort");
		}
		
		/// <summary>
		/// Establishes the prefix used in urls to identify the TCP/IP protocol,
		/// e.g. http, tcp or ghttp. The prefix must be set before any instances
		/// of TcpServerConnectionInfo are created.
		/// </summary>
		public static string ProtocolPrefix
		{
			// Settable once: setting the same value again is allowed, a different value afterwards
			// throws, and null or empty is always rejected.
			set
			{
				if (protocolPrefix.Length > 0 && protocolPrefix != value)
					throw new InvalidOperationException("Protocol prefix has already been set.");

				if (value == null || value.Length == 0)
					throw new ArgumentException("Cannot set an empty protocol prefix.");

				protocolPrefix = value;
			}

            get
            {
                return protocolPrefix;
            }
		}

		public string HostName
		{
			get
			{
				return this.hostName;
			}
		}

		public int RemotingPort
		{
			get
			{
				return this.remotingPort;
			}
		}

		#region ToWire & FromWire

		/// <summary>
		/// Writes the keys FromDataSet reads, with protocol fixed to TcpIp.
		/// </summary>
		public override Value ToDataSet()
		{
			DataSet ds = new DataSet();

			ds.setString("displayName", DisplayName);
			ds.setString("serverId", ServerId.ToString());
			ds.setString("protocol", "TcpIp");
			ds.setString("hostName", HostName);
			ds.setInteger("remotingPort", RemotingPort);

			return ds;
		}

		#endregion

		#region ServerConnectionInfo Members

		/// <summary>
		/// Returns a new instance with the new id and leaves this one unchanged.
		/// </summary>
		public override ServerConnectionInfo SetServerId(ServerId serverId)
		{
			return new TcpServerConnectionInfo(this.DisplayName, serverId, this.hostName, this.remotingPort);
		}

		/// <summary>
		/// Example: one instance with id X and one with an empty id, both on lab1 port 8085, are
		/// equal by host and port, while two different non-empty ids are unequal even on the same
		/// host and port. The exact type check also keeps ExtendedTcpServerConnectionInfo from ever
		/// equalling this type.
		/// </summary>
		public override bool Equals(Object cmp)
		{
			if (cmp == null)
				return false;

			if (this.GetType() != cmp.GetType())
				return false;

			TcpServerConnectionInfo stcp = cmp as TcpServerConnectionInfo;

			if (stcp.ServerId != ServerId.Empty && this.ServerId != ServerId.Empty)
				return stcp.ServerId == this.ServerId;
			else
				return StringUtilities.Equals(stcp.HostName, hostName)
					&& stcp.RemotingPort == remotingPort;
		}

		public override int GetHashCode()
		{
			// Equality may match on server id or on host and port, so only the type is hashed.
			return GetType().GetHashCode();
		}

		/// <summary>
		/// Prefix tcp, host lab1 and port 8085 give the scheme tcp with authority lab1:8085, with
		/// no trailing slash; GetServiceProvider adds the slash.
		/// </summary>
		public override string GetRemotingUrl()
		{
			if( protocolPrefix.Length == 0)
				throw new InvalidOperationException("Protocol prefix has not been initialized.");

			return protocolPrefix + "://" + this.hostName + ":" + this.remotingPort;
		}

		#endregion

		/// <summary>
		/// Falls back to the host name when the display name is null or empty.
		/// </summary>
		public override string ToString()
		{
			string displayName = base.ToString();
			if (displayName == null || displayName.Length == 0)
				return hostName;
			else
				return displayName;
		}

		#region ISerializable Members

		/// <summary>
		/// The keys must match those read by the deserialization constructor.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("hostName", hostName);
            info.AddValue("remotingPort", remotingPort);
		}

		#endregion
	}
}
