using System;
using System.Collections.Generic;
using System.IO;

using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// A TAM Air device file found in the Devices folder: the device's id and serial number and the
	/// path of its file.
	/// </summary>
	[Serializable]
	public class TamAirNode
	{
		public string _deviceId;
		public string _serialNumber;
		public string _path;

		/// <summary>
		/// E.g. "A12 034 [5001]"; the serial number is left out where the file has none.
		/// </summary>
		public override string ToString()
		{
			if (String.IsNullOrEmpty(_serialNumber))
				return _deviceId;
			return _deviceId + " [" + _serialNumber + "]";
		}
	}

	/// <summary>
	/// The file of a TAM Air thermostat, with the id of the calorimeter it contains.
	/// </summary>
	[Serializable]
	public class TamAirThermostatNode : TamAirNode
	{
		public string _containedDevice;
	}

	/// <summary>
	/// The file of a TAM Air calorimeter block.
	/// </summary>
	[Serializable]
	public class TamAirCalorimeterNode : TamAirNode
	{
	}

	/// <summary>
	/// The thermostat that contains a calorimeter: its id and its serial number, which the
	/// calorimeter shares.
	/// </summary>
	public class ContainedDeviceAndSerialNumber
	{
		public string _containedDevice;
		public string _serialNumber;
	}

	/// <summary>
	/// The map of the TAM Air thermostat and calorimeter files in the Devices folder. A thermostat
	/// file (id "TAMAirTh...") names the calorimeter it contains; the calorimeter takes the serial
	/// number of that thermostat and is known by both. The folder is read on Init and whenever a
	/// caller asks to reload.
	/// </summary>
	public static class DeviceMapTamAir
	{
		private const string DeviceFileHeader = "Lab Assistant Server Device";

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DeviceMapTamAir));
		private static readonly object syncRoot = new object();
		private static List<TamAirThermostatNode> thermostats;
		private static List<TamAirCalorimeterNode> calorimeters;
		private static Dictionary<string, int> calorimeterTypes;

		public static void Init()
		{
			Load();
		}

		private static void Load()
		{
			List<TamAirThermostatNode> newThermostats = new List<TamAirThermostatNode>();
			List<TamAirCalorimeterNode> newCalorimeters = new List<TamAirCalorimeterNode>();
			Dictionary<string, int> newTypes = new Dictionary<string, int>();
			string folder = LabAssistantSettings.CommonApplicationDataFolder + @"\Router\Devices";
			string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "TAMAir*.dat") : new string[0];
			foreach (string path in files)
			{
				try
				{
					DataSet data = HeadedValue.readHeadedValue(path, DeviceFileHeader).HeadedValue.Value;
					string idDevice = data.HasString("publicData.idDevice") ? data.getString("publicData.idDevice") : null;
					if (idDevice == null)
						continue;
					string serialNumber = data.HasString("publicData.serialNumber") ? data.getString("publicData.serialNumber") : null;
					if (idDevice.ToLower().StartsWith("tamairth"))
					{
						TamAirThermostatNode node = new TamAirThermostatNode();
						node._containedDevice = data.HasString("publicData.containedDevice") ? data.getString("publicData.containedDevice") : null;
						newThermostats.Add(Fill(node, idDevice, serialNumber, path));
					}
					else
					{
						newCalorimeters.Add(Fill(new TamAirCalorimeterNode(), idDevice, serialNumber, path));
						VectorValue hardwareDatas = data.exists("publicData.calorimeterHardwareDatas") ? data.getVector("publicData.calorimeterHardwareDatas") : null;
						if (hardwareDatas != null && hardwareDatas.Count > 0 && ((DataSet)hardwareDatas[0]).exists("calorimeterType"))
							newTypes[Key(idDevice, serialNumber)] = ((DataSet)hardwareDatas[0]).getRawInteger("calorimeterType");
					}
				}
				catch (Exception e)
				{
					dbgLogger.Warn("Could not read the TAM Air device file " + path, e);
				}
			}
			lock (syncRoot)
			{
				thermostats = newThermostats;
				calorimeters = newCalorimeters;
				calorimeterTypes = newTypes;
			}
		}

		private static T Fill<T>(T node, string idDevice, string serialNumber, string path) where T : TamAirNode
		{
			node._deviceId = idDevice;
			node._serialNumber = serialNumber;
			node._path = path;
			return node;
		}

		private static string Key(string idDevice, string serialNumber)
		{
			return (idDevice + "[" + serialNumber + "]").ToLower();
		}

		private static void EnsureLoaded(bool reload)
		{
			bool loaded;
			lock (syncRoot)
				loaded = thermostats != null;
			if (reload || !loaded)
				Load();
		}

		/// <summary>
		/// An empty or null filter matches every file; the others match ignoring case.
		/// </summary>
		private static bool Matches(string filter, string value)
		{
			return String.IsNullOrEmpty(filter) || String.Equals(filter, value, StringComparison.OrdinalIgnoreCase);
		}

		public static TamAirThermostatNode[] GetThermostatNodes(string idDevice, string containedDevice, string serialNumber, bool reload)
		{
			EnsureLoaded(reload);
			lock (syncRoot)
				return thermostats.FindAll(delegate(TamAirThermostatNode node) {
					return Matches(idDevice, node._deviceId) && Matches(containedDevice, node._containedDevice) && Matches(serialNumber, node._serialNumber);
				}).ToArray();
		}

		public static TamAirCalorimeterNode[] GetCalorimeterNodes(string idDevice, string serialNumber, bool reload)
		{
			EnsureLoaded(reload);
			lock (syncRoot)
				return calorimeters.FindAll(delegate(TamAirCalorimeterNode node) {
					return Matches(idDevice, node._deviceId) && Matches(serialNumber, node._serialNumber);
				}).ToArray();
		}

		/// <summary>
		/// The serial number in the file of the thermostat with this id, or null.
		/// </summary>
		public static string GetThermostatSerialNumber(string idThermostat)
		{
			TamAirThermostatNode[] nodes = GetThermostatNodes(idThermostat, null, null, true);
			return nodes.Length > 0 ? nodes[0]._serialNumber : null;
		}

		/// <summary>
		/// The thermostat whose file contains this calorimeter; both fields are null where none does.
		/// </summary>
		public static ContainedDeviceAndSerialNumber GetContainedDeviceAndSerialNumber(string idCalorimeter)
		{
			ContainedDeviceAndSerialNumber result = new ContainedDeviceAndSerialNumber();
			TamAirThermostatNode[] nodes = GetThermostatNodes(null, idCalorimeter, null, true);
			if (nodes.Length > 0)
			{
				result._containedDevice = nodes[0]._deviceId;
				result._serialNumber = nodes[0]._serialNumber;
			}
			return result;
		}

		/// <summary>
		/// The calorimeter type in the file of this calorimeter (its first channel's), or -1, the
		/// unknown type, where there is none.
		/// </summary>
		public static int GetCalorimeterType(string idDevice, string serialNumber)
		{
			EnsureLoaded(true);
			int calorimeterType;
			lock (syncRoot)
				return calorimeterTypes.TryGetValue(Key(idDevice, serialNumber), out calorimeterType) ? calorimeterType : -1;
		}
	}
}
