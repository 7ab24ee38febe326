using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// This class is used to encapsulate device interface as well as 
	/// lock information and other related information. An instance of 
	/// this class is normally used as a State in the IDeviceService.Reserve method.
	/// </summary>
	[Serializable]
	public class AdditionalDevicesData
	{
		/// <summary>
		/// An array of ValueMarshallers which reconstruct the DeviceInterfaceRecreationdatas for 
		/// the device interfaces to reserve. Can be null, if there are no datas.
		/// </summary>
		public ValueMarshaller[] DeviceInterfaceRecreationDatas;
		/// <summary>
		/// The InfoCollection of the Experiment used to reserve the DeviceInterfaces
		/// </summary>
		public InfoCollection ExperimentInfoCollection;
		/// <summary>
		/// The InfoCollection of the Sample used to reserve the DeviceInterfaces
		/// </summary>
		public InfoCollection SampleInfoCollection;
		/// <summary>
		/// The wanted Lock-Type of the DeviceInterfaces
		/// </summary>
		public DeviceInterfaceLockType WantedLock;
	}

	/// <summary>
	/// Used to marshal GaltaVan.DataSets.Values (which are not Serializable).
	/// </summary>
	[Serializable]
	public class ValueMarshaller : ISerializable
	{
		/// <summary>
		/// Value itself is not serializable, so it is carried as its string form and parsed back on
		/// the receiving side.
		/// </summary>
		private Value value;

		/// <summary>
		/// Creates a new ValueMarshaller.
		/// </summary>
		/// <param name="value">The value you want to marshal</param>
		public ValueMarshaller( Value value )
		{
			this.value = value;
		}

		/// <summary>
		/// The value that is marshalled by the ValueMarshaller, can be a DataSet.
		/// </summary>
		public Value Value
		{
			get
			{
				return value;
			}
		}

		private ValueMarshaller( SerializationInfo info, StreamingContext context )
		{
			// Reads the "value" entry written by GetObjectData; the text must be in the form
			// DataTypeManager.readValue can parse.
			string valStr = info.GetString( "value" );
			using ( StringDatasetInputStream sr = new StringDatasetInputStream( valStr ) )
			{
				value = DataTypeManager.readValue( sr ).Value;
			}
		}

		#region ISerializable Members

		void ISerializable.GetObjectData( SerializationInfo info, StreamingContext context )
		{
			// Relies on Value.ToString producing the dataset text format read by the deserializing
			// constructor; a null value throws here.
			string valStr = this.value.ToString();
			info.AddValue( "value", valStr );
		}

		#endregion
	}
}
