/*
 * Gives empty virtual handlers for the supervisor notifications, so a listener overrides only what
 * it needs; StaticCalibrator's Listener overrides only OutputPowerSet. It also declares
 * OffsetAndGain, a pair of values fixed when it is constructed.
 */
using GaltaVan;
using GaltaVan.IO;
using GaltaVan.Com;
using GaltaVan.Com.COMInterfaces;
using GaltaVan.Com.VBControls;
using GaltaVan.DataSets;
using GaltaVan.Threading;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Methods;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	public class TAM4MultiCalorimeterSupervisorAdapter : TAM4MultiCalorimeterSupervisorListener
	{
		/// <summary>
		/// In StaticCalibrator this notification drives the pulse's state changes, using the time
		/// it carries as the pulse start and end times.
		/// </summary>
		public virtual void OutputPowerSet( double time, int indexCalorimeter, bool  bHeater, int value ) {}
		public virtual void AdCalibrationDone( int indexAd ) {}
		
		public virtual void StaticCalibrationDone( int indexCalorimeter, double duration, double energy ) {}
		public virtual void OnCalorimeterAssign( int indexCalorimeter, int indexBoard, int indexAd ) {}
		
		public virtual void onOffsetChanged( int indexCalorimeter, double time, double newOffset, double oldOffset ) {}
		public virtual void onGainAndOffsetChanged( int indexCalorimeter, double time, double newGain, double newOffset, double oldGain, double oldOffset ) {}
		public virtual void onUploadToFlash( int indexCalorimeter, bool succeeded, string message ) {}
		public virtual void onDownloadFromFlash( int indexCalorimeter, bool succeeded, string message ) {}
	}

	/// <summary>
	/// Both fields are readonly and set only in the constructor, so an instance cannot change after
	/// it is built.
	/// </summary>
	internal class OffsetAndGain
	{
		public readonly double Offset;
		public readonly double Gain;
		
		internal OffsetAndGain( double offset, double gain )
		{
			Offset = offset;
			Gain = gain;
		}
	}
}
