/*
 * Receives multi-calorimeter notifications: per-board setting callbacks, plus streamed readings of
 * twelve raw AD channels, differential readings with a mask, per-board separate readings, and fuse
 * and CPU temperature data.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	public interface TAM4MultiCalorimeterListener {
		
		void setDifferentialMeasurementCallback(double _time, int board, bool useDifferentialMeasurement);
		void setCalibrationHeaterDACallback(double _time, int board, bool bHeater, int value);

		void ADReadout(double time, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12);
		void DifferentialADReadout(double time, int mask, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12);
		void SeparateADReadout(double time, int board, int rawDiff, int rawA, int rawB);
		void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6, int fuse7, int cpuTemp);
	}
}
