/*
 * Calibrates a thermostat estimator by least squares. While calibration runs, the cooler and
 * absolute regulators are stopped and the bath regulator output is overridden with random,
 * randomly timed steps around the cooler's target DA. Each high-gain sample (pre, split, heater,
 * post) is pushed into three reduced histories; once they are full, each sample adds one fitter
 * row, with post converted to volts as the target. Intermediate solves update estimatorData from a
 * locked copy of the fitter. After 50,000 rows, done restores regulation and writes the fitter's
 * matrix and right vector to a calibration file, which readAndSolve later reads and solves into an
 * EstimatorData.
 */
using System;
using System.IO;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Grant;
using GaltaVan.Util.StdMath;
using EstimatorData = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.EstimatorData;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	internal class EstimatorCalibrator
	{
		#region Wiggler

		/// <summary>
		/// Overrides the regulator output with random values within ±maxDAOutput of targetDA,
		/// holding each value for a random 0 to 30 seconds.
		/// </summary>
		class HeaterWiggler {
			EstimatorCalibrator owner;
			/// <summary>
			/// With a fixed seed, each new wiggler produces the same sequence of outputs and hold
			/// times.
			/// </summary>
			Random random = new Random(43243);
			double targetDA;
			/// <summary>
			/// Starts at 0, so the first stepHeater call switches at once.
			/// </summary>
			double timeTillNextSwitch; //!< in seconds
			double maxDAOutput = 0.1;

			internal HeaterWiggler(EstimatorCalibrator owner, double targetDA) {
				this.owner = owner;
				this.targetDA = targetDA;
				// The amplitude is capped at |targetDA|, so the output keeps the sign of the
				// target: targetDA -0.04 gives outputs in about -0.08..0.
				maxDAOutput = Math.Min(maxDAOutput, Math.Abs(targetDA));
			}

			internal void stepHeater(double dt) {
				timeTillNextSwitch -= dt;
				if (timeTillNextSwitch <= 0.0) {
					// new randomize output
					double daValue = targetDA + (random.NextDouble() - 0.5) * 2.0 * maxDAOutput;
					try {
						owner.bathRegulator.setRegulationOverride((float)daValue);
					} catch (RPCException) {
						// ignore --> just skip a little bit
					}
					// now select next time
					timeTillNextSwitch = random.NextDouble() * 30.0;
				}
			}

		}

		#endregion
		#region The listener

		class Listener : TAM3BathRegulatorAdapter {
			EstimatorCalibrator owner;
			internal Listener(EstimatorCalibrator owner) {
				this.owner = owner;
			}

			public override void setPostDetectorRtGainCallback(
				double _time, 
				bool hi, double gain, double adOffset) {
				// Gain 1 gives 5/2^24 V per count; the field default equals this formula with gain
				// 10000.
				owner.postDetectorAd24ToU = 5.0 / (gain * (1 << 24));
				// adOffset is taken as a fraction of full scale: 0.5 gives 2^23, the same as the
				// default.
				owner.postDetectorAd24Offset = adOffset*(1 << 24);
				// reset number of valid datas! 
				owner.nValidDatasInHistory = 0; 
			}
		}

		#endregion
		#region RawData for calibration files

		/// <summary>
		/// All the data that is stored in the files. It is just an intermediate
		/// class used for reading and writing the files.
		/// </summary>
		internal class RawData {
			/// <summary>
			/// Start of calibration time.
			/// </summary>
			public AbsTime timeStartCalibration;
			/// <summary>
			/// length of history used for the obserers.
			/// </summary>
			public int historyLength;
			/// <summary>
			/// Number of non-reduced histories.
			/// </summary>
			public int nonReducedHistory;
			/// <summary>
			/// Number of times the data is reduced.
			/// </summary>
			public int reductionHalfCount;
			/// <summary>
			/// Number of reducedLength datas.
			/// </summary>
			public int reducedLength;
			/// <summary>
			/// Output matrix of calibration.
			/// </summary>
			public double[,] matrix;
			/// <summary>
			/// RightVec of calibration.
			/// </summary>
			public double[] rightVec;
		}

		#endregion

		#region member variables

		const int ad32Shift = 6;
		const int NUM_SAMPLES_PER_SECOND = 50;
		const int CALIBRATION_DURATION = 1000;

		BathSupervisorServer server;
		TAM3BathRegulatorRPC bathRegulator;
		bool isCalibrating;
		AbsTime timeStartCalibration;

		int historyLength;
		int reducedLength;
		ReducedIntHistory preHistory;
		ReducedIntHistory splitHistory;
		ReducedIntHistory heaterHistory;
		/// <summary>
		/// Saturates at historyLength; addPoint adds rows only once it reaches that value.
		/// </summary>
		int nValidDatasInHistory;
		int nAddedDatas;
		double[] tmpArray;
		LeastSquareFitter fitter;
		/// <summary>
		/// Counts down once per added row; at zero an intermediate solve runs.
		/// </summary>
		int nDatasTillNextSolve;
		/// <summary>
		/// Snapshot of fitter, so solving can run outside the lock.
		/// </summary>
		LeastSquareFitter clonedFitter;

		EstimatorData estimatorData;
		Listener listener;
		DoubleDelta deltaTimer = new DoubleDelta();

		HeaterWiggler heaterWiggler;

		// default for unpatched measured:
		double postDetectorAd24Offset = (1 << 23);
		double postDetectorAd24ToU = 2.980232238769531e-11;

		#endregion

		/// <summary>
		/// Each matrix row has 1 + 3·reducedLength columns: an offset plus one coefficient per
		/// reduced sample of each of the three histories.
		/// </summary>
		EstimatorCalibrator(int historyLength, int nonReducedHistory,
			int reductionHalfCount) {
			this.historyLength = historyLength;

			preHistory = new ReducedIntHistory(
				historyLength, nonReducedHistory, reductionHalfCount);
			splitHistory = new ReducedIntHistory(
				historyLength, nonReducedHistory, reductionHalfCount);
			heaterHistory = new ReducedIntHistory(
				historyLength, nonReducedHistory, reductionHalfCount);
			reducedLength = preHistory.getReducedHistoryLength();
			int matrixSize = 1 + reducedLength * 3;
			tmpArray = new double[matrixSize];
			fitter = new LeastSquareFitter(matrixSize);
			clonedFitter = new LeastSquareFitter(matrixSize);
			estimatorData = new EstimatorData(historyLength, nonReducedHistory,
				reductionHalfCount, reducedLength);
			listener = new Listener(this);
		}

		internal EstimatorCalibrator(BathSupervisorServer server) :
			this(200, 20, 5) {
			this.server = server;
			bathRegulator = server.bathRegulator;
		}

		#region switching enabling/disabling EstimatorCalibration

		/// <summary>
		/// Each call is wrapped separately, so one failing RPC does not keep the others from
		/// running.
		/// </summary>
		void restoreState() {
			try {
				server.CoolerRegulator.start();
			} catch (RPCException) {
				// ignore, I know what I'm doing
			}
			try {
				server.AbsoluteBathRegulator.start();
			} catch (RPCException) {
				// ignore, I know what I'm doing
			}
			try {
				server.GainSelector.removeOverride(this);
			} catch (RPCException) {
				// ignore, I know what I'm doing
			}
			try {
				bathRegulator.disableRegulationOverride();
			} catch (RPCException) {
				// ignore, I know what I'm doing
			}
		}

		internal void start() {
			// Calling start again while calibrating does not reset the fitter.
			if (isCalibrating) return;
			DataSet thermostatDataSet = server.device.thermostatData;

			deltaTimer.reset();

			fitter.beginFit();
			nValidDatasInHistory = 0;
			nAddedDatas = 0;
			int matrixSize = tmpArray.Length;
			// The first solve is delayed: matrixSize 31 and historyLength 200 would give 310 +
			// 1000 = 1310 rows.
			nDatasTillNextSolve = matrixSize * 10 + historyLength * 5;

			// The target DA is read before the cooler regulator is stopped.
			double targetDA = server.CoolerRegulator.getTargetDA();
			heaterWiggler = new HeaterWiggler(this, targetDA);

			server.CoolerRegulator.stop();
			server.AbsoluteBathRegulator.stop();
			server.GainSelector.addOverride(this, true);

			timeStartCalibration = AbsTime.Now;

			bathRegulator.addListener(listener);
			isCalibrating = true;

			// inform GUI
			thermostatDataSet.setBoolean("volatileData.publicData.stateData.isCalibratingEstimator", true);
		}

		/// <summary>
		/// Aborts without writing the calibration file, unlike done.
		/// </summary>
		internal void stop() {
			if (isCalibrating) {
				bathRegulator.removeListener(listener);
				isCalibrating = false;
				restoreState();
				DataSet thermostatDataSet = server.device.thermostatData;

				// inform GUI
				thermostatDataSet.setBoolean("volatileData.publicData.stateData.isCalibratingEstimator", false);
			}
		}

		#endregion

		#region read raw data for calibration and solve it

		/// <summary>
		/// Reads the layout that done writes: a time double, four ints, then, for each row,
		/// matrixSize matrix doubles followed by that row's right-vector entry. An IOException,
		/// including a truncated file, yields null.
		/// </summary>
		static RawData readRawData(BathSupervisorServer server) {
			try {
				string calibrationFilename = server.device.getCalibrationDataFilename("Estimator");
				Stream file = DataSetFile.openInputStream(calibrationFilename);
				BinaryReader reader = new BinaryReader(file);
				RawData rawData = new RawData();
				rawData.timeStartCalibration = new AbsTime(reader.ReadDouble());
				rawData.historyLength = reader.ReadInt32();
				rawData.nonReducedHistory = reader.ReadInt32();
				rawData.reductionHalfCount = reader.ReadInt32();
				rawData.reducedLength = reader.ReadInt32();
				// The fourth int, which done writes as heaterConvolution.Length, decides the
				// matrix size.
				int matrixSize = 1 + rawData.reducedLength * 3;

				double[,] matrix = new double[matrixSize, matrixSize];
				double[] rightVec = new double[matrixSize];
				for (int a = 0; a < matrixSize; ++a) {
					for (int b = 0; b < matrixSize; ++b) {
						matrix[a, b] = reader.ReadDouble();
					}
					rightVec[a] = reader.ReadDouble();
				}
				rawData.matrix = matrix;
				rawData.rightVec = rightVec;
				reader.Close();
				file.Close();
				return rawData;
			} catch (IOException) {
				return null;
			}
		}

		/// <summary>
		/// Builds a 10-sample estimator with a single nonzero coefficient per channel.
		/// </summary>
		static EstimatorData createSpikeEstimator() {
			int historySize = 10;
			ReducedIntHistory preHistory = new ReducedIntHistory(historySize, historySize, 10);
			EstimatorData estimatorData = new EstimatorData(
				historySize, historySize, 10, preHistory.getReducedHistoryLength());
			estimatorData.heaterConvolution[1] = 5e-9;
			estimatorData.splitflowDetectorConvolution[3] = 5e-12;
			estimatorData.preDetectorConvolution[3] = 5e-12;

			return estimatorData;
		}

		/// <summary>
		/// Returns null if the file cannot be read or the fit cannot be solved. The solution is
		/// unpacked as an offset followed by pre, split and heater triples, matching the column
		/// order of addToMatrix.
		/// </summary>
		internal static EstimatorData readAndSolve(BathSupervisorServer server) {
			RawData rawData = readRawData(server);
			if (rawData == null) {
				return null;
			}
			int reducedLength = rawData.reducedLength;
			int matrixSize = 1 + reducedLength * 3;
			LeastSquareFitter fitter = new LeastSquareFitter(matrixSize);
			fitter.Set(rawData.matrix, rawData.rightVec);
			double[] solution = fitter.solve();
			if (solution == null) {
				return null;
			}

			int sol = 0;
			EstimatorData estimatorData = new EstimatorData(
				rawData.historyLength, rawData.nonReducedHistory,
				rawData.reductionHalfCount, rawData.reducedLength);
			estimatorData.offset = solution[sol++];
			for (int a = 0; a < reducedLength; ++a) {
				estimatorData.preDetectorConvolution[a] = solution[sol++];
				estimatorData.splitflowDetectorConvolution[a] = solution[sol++];
				estimatorData.heaterConvolution[a] = solution[sol++];
			}
			return estimatorData;
		}

		/// <summary>
		/// Unlike stop, this saves the accumulated fit. Regulation is restored before the write, so
		/// a failed write leaves regulation running and still clears the GUI flag.
		/// </summary>
		void done() {
			bathRegulator.removeListener(listener);
			isCalibrating = false;
			DataSet thermostatDataSet = server.device.thermostatData;
			// restore temperature regulation
			restoreState();
			try {
				// write file
				string calibrationFilename = server.device.getCalibrationDataFilename("Estimator");
				Stream file = DataSetFile.createOutputStream(calibrationFilename);
				BinaryWriter writer = new BinaryWriter(file);
				writer.Write(timeStartCalibration.ToDouble());
				writer.Write(historyLength);
				writer.Write(estimatorData.nonReducedHistory);
				writer.Write(estimatorData.reductionHalfCount);
				writer.Write(estimatorData.heaterConvolution.Length);
				double[,] matrix = fitter.getMatrix();
				double[] rightVec = fitter.getRightVec();
				// Rows are counted by rightVec.Length, which equals matrixSize.
				for (int a = 0; a < rightVec.Length; ++a) {
					for (int b = 0; b < rightVec.Length; ++b) {
						writer.Write(matrix[a, b]);
					}
					writer.Write(rightVec[a]);
				}
				writer.Close();
				file.Close();
			} catch (IOException ex) {
				Unexpected.exception(ex);
			}

			// inform GUI
			thermostatDataSet.setBoolean("volatileData.publicData.stateData.isCalibratingEstimator", false);
		}

		#endregion

		#region update histories and matrix

		void addToHistory(int pre, int split, int heater) {
			// Pre and split counts centred at 2^23 are turned into signed values and shifted left
			// by 6: a count of 2^23 + 1 becomes 64, and the range ±2^23 becomes ±2^29, which fits
			// an int.
			int preAd = ((pre - (1 << 23)) << 6);
			int splitAd = ((split - (1 << 23)) << 6);
			preHistory.addToHistory(preAd);
			splitHistory.addToHistory(splitAd);
			heaterHistory.addToHistory(heater);
			if (nValidDatasInHistory < historyLength) {
				nValidDatasInHistory++;
			}
		}

		void addToMatrix(double weight, int post) {
			// Converts counts to volts: at gain 1, post = offset + 2^24 gives 5 V.
			double postU = (post - postDetectorAd24Offset) * postDetectorAd24ToU;
			int matrixIdx = 0;
			tmpArray[matrixIdx++] = 1.0; // offset
			int[] preReduced = preHistory.getReducedIntHistory();
			int[] splitReduced = splitHistory.getReducedIntHistory();
			int[] heaterReduced = heaterHistory.getReducedIntHistory();
			for (int a = 0; a < reducedLength; ++a) {
				tmpArray[matrixIdx++] = preReduced[a];
				tmpArray[matrixIdx++] = splitReduced[a];
				tmpArray[matrixIdx++] = heaterReduced[a];
			}
			// Same lock as doIntermediateSolve, so the snapshot never sees a half-added row.
			lock (fitter) {
				fitter.addLine(tmpArray, postU);
			}
			nAddedDatas++;
		}

		/// <summary>
		/// Copies the fitter under the lock and solves the copy outside it. The next solve is
		/// scheduled 100 rows later, and if the solve fails the previous estimatorData is kept.
		/// </summary>
		void doIntermediateSolve() {
			lock (fitter) {
				clonedFitter.Set(fitter);
				nDatasTillNextSolve = 100;
			}
			double[] solution = clonedFitter.solve();
			if (solution == null) return; // something failed
			int sol = 0;
			estimatorData.offset = solution[sol++];
			for (int a = 0; a < reducedLength; ++a) {
				estimatorData.preDetectorConvolution[a] = solution[sol++];
				estimatorData.splitflowDetectorConvolution[a] = solution[sol++];
				estimatorData.heaterConvolution[a] = solution[sol++];
			}
		}

		#endregion

		internal void addPoint(int pre, int split, int heater, int post) {
			// in low-gain state?, then throw away point
			if (!server.GainSelector.getIsHiGain()) {
				return;
			}
			addToHistory(pre, split, heater);
			if (nValidDatasInHistory >= historyLength) {
				addToMatrix(1.0, post);
				--nDatasTillNextSolve;
				if (nDatasTillNextSolve <= 0) {
					doIntermediateSolve();
				}
			}
		}

		void iterateState(double time) {
			// 50 × 1000 rows is 1000 s of samples at 50 per second if every sample is added.
			if (nAddedDatas >= (50 * 1000) && isCalibrating) {
				done();
				return;
			}
			// deltaTimer is reset in start, so dt measures time since the previous call.
			double dt = deltaTimer.delta(time);
			if (heaterWiggler != null) {
				heaterWiggler.stepHeater(dt);
			}
		}
	}
}
