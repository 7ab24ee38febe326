/*
 * Gives do-nothing virtual bodies for the readout and callback methods of
 * TAM4MultiCalorimeterListener, so a subclass overrides only the notifications it handles and
 * inherits empty handlers for the rest.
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
	public class TAM4MultiCalorimeterAdapter : TAM4MultiCalorimeterListener
	{
		public virtual void setDifferentialMeasurementCallback( double _time, int board, bool useDifferentialMeasurement ) {}
		public virtual void setCalibrationHeaterDACallback( double _time, int board, bool bHeater, int value ) {}

		/// <summary>
		/// The twelve AD values arrive as separate int parameters, not as an array.
		/// </summary>
		public virtual void ADReadout( double time, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12 ) {}
		/// <summary>
		/// The extra mask parameter comes before the twelve values and is ignored here, like
		/// everything else.
		/// </summary>
		public virtual void DifferentialADReadout( double time, int mask, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12 ) {}
		public virtual void SeparateADReadout( double time, int board, int rawDiff, int rawA, int rawB ) {}
		public virtual void fuseData( double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6, int fuse7, int cpuTemp ) {}
	}
}
