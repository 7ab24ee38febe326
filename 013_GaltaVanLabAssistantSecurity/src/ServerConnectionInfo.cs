/*
 * Abstract, serializable description of how to reach a server: a display name and a ServerId, with
 * subclasses adding transport details, a data-set form and a remoting URL. One process-wide
 * instance can be registered once as Local, and FromDataSet rebuilds a TcpServerConnectionInfo
 * from the data-set form.
 */
using System;
using System.Linq;
using System.Text;
using GaltaVan.DataSets;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Describes a connection to a server.
	/// </summary>
	[ Serializable ]
	public abstract class ServerConnectionInfo : ISerializable
	{
		/// <summary>
		/// Process-wide instance, null until InitLocalServerConnectionInfo sets it;
		/// ServiceProvider.ServerId and GetServiceProvider depend on it being set first.
		/// </summary>
		private static ServerConnectionInfo local;

		private string displayName;
		private ServerId serverId;

		public abstract ServerConnectionInfo SetServerId(ServerId serverId);
		public abstract Value ToDataSet();

		/// <summary>
		/// Returns an url that can be used to connect to the user manager if it is a remote url.
		/// </summary>
		/// <returns></returns>
		public abstract string GetRemotingUrl();

		protected ServerConnectionInfo(string displayName, ServerId serverId)
		{
			this.displayName = displayName;
			this.serverId = serverId;
		}

		/// <summary>
		/// Reads back the two keys GetObjectData writes; subclass deserialization constructors call
		/// it before reading their own keys.
		/// </summary>
		protected ServerConnectionInfo(SerializationInfo info, StreamingContext context)
		{
			this.displayName = info.GetString("displayName");
			this.serverId = new ServerId(info.GetString("serverId"));
		}

		public static ServerConnectionInfo Local
		{
			get
			{
				return local;
			}
		}

		/// <summary>
		/// A second call throws even with the same instance; passing null leaves the slot empty.
		/// </summary>
		public static void InitLocalServerConnectionInfo(ServerConnectionInfo localInfo)
		{
			if (local != null)
				throw new InvalidOperationException("Can only initialize the local ServerConnectionInfo once.");
			local = localInfo;
		}

		/// <summary>
		/// Gets the nice name of the target server.
		/// </summary>
		/// <value>The name to display in GUIs etc.</value>
		public string DisplayName
		{
			get
			{
				return this.displayName;
			}
		}

		public ServerId ServerId
		{
			get
			{
				return this.serverId;
			}
		}

		/// <summary>
		/// Equal only when the runtime types match exactly and the server ids compare equal with
		/// ==; TcpServerConnectionInfo overrides this with a host-and-port fallback.
		/// </summary>
		public override bool Equals(Object cmp)
		{
			ServerConnectionInfo sci = cmp as ServerConnectionInfo;
			if (sci == null)
				return false;

			if (this.GetType() != sci.GetType() )
				return false;

			return sci.serverId == this.serverId;
		}

		public override int GetHashCode()
		{
			return this.serverId.GetHashCode();
		}
		
		/// <summary>
		/// Only protocol TcpIp is understood: a data set with protocol TcpIp, hostName lab1 and
		/// remotingPort 8085 yields a TcpServerConnectionInfo for lab1 on port 8085. Any other
		/// protocol, missing key or bad format becomes an ArgumentException.
		/// </summary>
		public static ServerConnectionInfo FromDataSet(Value value)
		{
			DataSet ds = value as DataSet;
			if (value == null)
				throw new ArgumentException("Cannot create a server connection from a null Value");

			try
			{
				String protocol = ds.getString("protocol");
				if (protocol == "TcpIp")
				{
					return new TcpServerConnectionInfo(
						ds.getString("displayName"),
						new ServerId(ds.getString("serverId")),
						ds.getString("hostName"),
						ds.getRawInteger("remotingPort"));
				}
				else
					throw new ArgumentException("Invalid protocol specified in value");
			}
			catch (DataSetException dse)
			{
				throw new ArgumentException("Invalid value supplied", dse);
			}
			catch (FormatException exc)
			{
				throw new ArgumentException("Invalid value supplied", exc);
			}
		}


		/// <summary>
		/// A null display name is shown as empty text, which TcpServerConnectionInfo.ToString
		/// treats as absent.
		/// </summary>
		public override string ToString()
		{
			if (displayName == null)
				return "";
			else
				return displayName;
		}

		#region ISerializable Members

		/// <summary>
		/// Subclasses override this, call the base and add their own keys, which must match their
		/// deserialization constructor.
		/// </summary>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("displayName", displayName);
			info.AddValue("serverId", serverId.ToString());
		}

		#endregion
	}
}
