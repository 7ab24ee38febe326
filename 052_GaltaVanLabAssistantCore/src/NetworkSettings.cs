using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The system's name and its TCP/IP settings, as LabAssistantSettings reads and writes them.
	/// </summary>
	[Serializable]
	public class NetworkSettings
	{
		public string systemName;
		public string hostName;
		public string domainName;
		public bool useDHCP;
		public string ipAddress;
		public string subnetMask;
		public string defaultGateway;

		public NetworkSettings()
		{
		}

		public NetworkSettings(string systemName, string hostName, string domainName, bool useDHCP,
			string ipAddress, string subnetMask, string defaultGateway)
		{
			this.systemName = systemName;
			this.hostName = hostName;
			this.domainName = domainName;
			this.useDHCP = useDHCP;
			this.ipAddress = ipAddress;
			this.subnetMask = subnetMask;
			this.defaultGateway = defaultGateway;
		}

		/// <summary>
		/// The IPv4 address of the first network interface that is up and not the loopback one;
		/// the loopback address where there is none.
		/// </summary>
		public static string GetLocalIpAddress()
		{
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses)
				{
					if (address.Address.AddressFamily == AddressFamily.InterNetwork)
						return address.Address.ToString();
				}
			}
			return IPAddress.Loopback.ToString();
		}

		/// <summary>
		/// The hardware address of the first network interface that has one, as "00-1A-2B-3C-4D-5E";
		/// an empty string where there is none.
		/// </summary>
		public static string GetLocalMacAddress()
		{
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				byte[] bytes = ni.GetPhysicalAddress().GetAddressBytes();
				if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && bytes.Length > 0)
					return BitConverter.ToString(bytes);
			}
			return "";
		}
	}
}
