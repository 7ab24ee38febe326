/*
 * Fits a two-sided thermal model to recorded time series, and also carries a data-set record with
 * one extra value and a gate that decides when a temperature reading should be resent. For the
 * fit, callers run beginFit, feed samples through inputRaw, then call Solve or solve. Solve hands
 * the buffered samples to a private Evaluator and releases the buffers, so a new beginFit is
 * needed before further input. A Newton-Raphson solver then drives the Evaluator, which simulates
 * heatsink and ampoule temperatures for each trial parameter vector and returns voltage residuals.
 * The solution is packed into TemperatureDynamics with an RMS residual and optional
 * measured-versus-estimated arrays.
 */
using System;
using System.IO;
using System.Text;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
    
using GaltaVan.LabAssistant.Util;

namespace  GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
	/// <summary>
	/// Extends AdData with one double, uToP, which is round-tripped through a DataSet under the key
	/// "uToP".
	/// </summary>
	public class VanillaCalorimeterAdData : AdData
	{
		public double uToP;

		public VanillaCalorimeterAdData() : base()
		{
		}

		public VanillaCalorimeterAdData(DataSet adDataData) : base(adDataData)
		{
			uToP = adDataData.getRawFloat("uToP");
		}

		public override void writeDataSet(DataSet datasetOut)
		{
			base.writeDataSet(datasetOut);
			// The base fields are written first, then uToP is wrapped as a DoubleEx because
			// setFloat takes that type.
			datasetOut.setFloat("uToP", (DoubleEx)uToP);
		}
	
		public override DataSet toDataSet()
		{
			return toDataSet("VanillaCalorimeterAdData");
		}
	}

	/// <summary>
	/// A class for calculating thermal time constant
	/// </summary>
	public class TemperatureDynamicsTrainer 
	{
		// these debug flags may be changed just for debugging...
    	private static readonly bool DEBUG = false;
    	private static readonly double FILTER_TIMECONSTANT = DEBUG ? 10 : 120;


		#region The Evaluator class

		/// <summary>
		/// Takes its arrays from the trainer once, at construction. Each evaluate call refills
		/// dTAVec, dTBVec, m_dTToUA, m_dTToUB and tmpRetVec, and Solve and GetLastFit read that
		/// state afterwards. The residual array is reused on every call.
		/// </summary>
		private class Evaluator: MultiParameterFunction
		{
			private TemperatureDynamicsTrainer owner;
			private int nData;
			private double[] deltaTimes;
			private double[] bathTemperatures;
			private double[] uMeasuredSideA, uMeasuredSideB;
			private double[] outputSideA, outputSideB;
			private double[] dTAVec, dTBVec;
			private double[] tmpRetVec;

			/// <summary>
			/// When Solve sets one of these to a Valid value, the slope for that side is fixed at
			/// 1/value instead of being fitted.
			/// </summary>
			private DoubleEx knownUAToDT, knownUBToDT;
			
			private readonly double[] m_tmpLine1 = new double [1];
			private readonly double[] m_tmpLine2 = new double [2];
			private readonly LeastSquareFitter m_fitter1 = new LeastSquareFitter(1);
			private readonly LeastSquareFitter m_fitter2 = new LeastSquareFitter(2);
			
			internal TempToVolt m_dTToUA;
			internal TempToVolt m_dTToUB;
			

			/// <summary>
			/// True fits an offset U_0 for each side; false forces the voltage line through zero.
			/// </summary>
			private bool m_calculateOffset = true;



			public Evaluator(TemperatureDynamicsTrainer owner) {
				this.owner = owner;

				// The data is taken here because Solve frees the trainer's buffers right after
				// constructing the Evaluator.
				bathTemperatures = owner.bathData.ToArray();
				
				uMeasuredSideA = owner.uAData.ToArray();
				uMeasuredSideB = owner.uBData.ToArray();
				
				outputSideA = owner.pAData.ToArray();
				outputSideB = owner.pBData.ToArray();
				
				double [] rawTimes = owner.timeData.ToArray();
				nData = rawTimes.Length;
				deltaTimes = new double [nData];
				// Each deltaTimes entry is the time since the previous sample, and the first is 0.
				// For times 0, 10, 25 the deltas are 0, 10, 15. Empty data throws here, and
				// Solve's catch turns that into null.
				double lastTime = rawTimes[0];
				for(int i=0; i<nData; i++) {
					deltaTimes[i] = rawTimes[i] - lastTime;
					lastTime = rawTimes[i];
				}
				
				dTAVec = new double [nData];
				dTBVec = new double [nData];
				// Holds two residuals per sample, one for side A and one for side B.
				tmpRetVec = new double [2 * nData];
			}

			internal DoubleEx KnownUAToDT {
				get { return knownUAToDT; }
				set { knownUAToDT = value; }
			}

			internal DoubleEx KnownUBToDT {
				get { return knownUBToDT; }
				set { knownUBToDT = value; }
			}
			
			internal bool CalculateOffset {
				get {
					return m_calculateOffset;
				}
				set {
					m_calculateOffset = value;
				}
			}



			/// <summary>
			/// Fits uMeasured ≈ U_0 + U_T·dT against the simulated differences. With a known value
			/// the slope is 1/known and the offset is the mean residual: for known 2, u = {1.5,
			/// 2.5} and dT = {2, 4}, both errors are 0.5, so the offset is 0.5.
			/// </summary>
			private TempToVolt CalculateTempToVolt(double [] uMeasured, double [] dtVec, DoubleEx knownUToDT) {
				if (m_calculateOffset) {
					if (knownUToDT.Valid) {
						double tempToVolt = 1.0 / knownUToDT.Value;
						double errorSum = 0;
						for(int i=0; i<nData; i++) {
							double error = uMeasured[i] - dtVec[i] * tempToVolt;
						
							errorSum += error;
						}
						double offset = (errorSum / uMeasured.Length);
						return new TempToVolt(offset, tempToVolt);
					} else {
						// A two-column least-squares fit on [1, dT] gives the intercept in
						// line2[0] and the slope in line2[1]. A null solve yields a NaN slope,
						// which evaluate rejects.
						m_fitter2.beginFit();
						for(int i=0; i<nData; i++) {
							m_tmpLine2[0] = 1;
							m_tmpLine2[1] = dtVec[i];
							m_fitter2.addLine(m_tmpLine2, uMeasured[i]);
						}
						double [] line2 = m_fitter2.solve();
						if (line2 == null) {
							return new TempToVolt(double.NaN, double.NaN);
						} else {
							return new TempToVolt(line2[0], line2[1]);
						}
					}
				} else {
					// A single-column fit gives the slope only, with the offset fixed at 0.
					m_fitter1.beginFit();
					for(int i=0; i<nData; i++) {
						m_tmpLine1[0] = dtVec[i];
						m_fitter1.addLine(m_tmpLine1, uMeasured[i]);
					}
					double [] line1 = m_fitter1.solve();
					if (line1 == null) {
						return new TempToVolt(0, double.NaN);
					} else {
						return new TempToVolt(0, line1[0]);
					}
				}
			}
			

			/// <summary>
			/// The layout follows the INDEX constants. Entries 1 and 2 are ampoule temperatures
			/// relative to entry 0, and entries 6 and 7 are time constants that are inverted here
			/// into decay rates.
			/// </summary>
			public ErrorVector evaluate(double[] parameters) {
				double temp0 = parameters[0];
				double tempA = parameters[1] + temp0;
				double tempB = parameters[2] + temp0;

				double dTHeatsinkDTOverDTBathParam = parameters[3];
				double dTHeatsinkDTOverDTAParam = parameters[4];
				double dTHeatsinkDTOverDTBParam = parameters[5];
				
				double dTaDTOverTempParam = 1.0/parameters[6];
				double dTbDTOverTempParam = 1.0/parameters[7];
				
				double paramCa = parameters[8];
				double paramCb = parameters[9];

				// Any non-positive rate makes the trial vector Illegal, which keeps the solver in
				// the physical region.
				if (dTHeatsinkDTOverDTBathParam <= 0) {
					return ErrorVector.Illegal;
				}
				if (dTHeatsinkDTOverDTAParam <= 0) {
					return ErrorVector.Illegal;
				}
				if (dTHeatsinkDTOverDTBParam <= 0) {
					return ErrorVector.Illegal;
				}
				if (dTaDTOverTempParam <= 0) {
					return ErrorVector.Illegal;
				}
				if (dTbDTOverTempParam <= 0) {
					return ErrorVector.Illegal;
				}
				
				// Forward Euler integration. Each dT is recorded before the step, so sample i sees
				// the state at the start of its interval. Because the first delta is 0, sample 0
				// records parameters[1] and parameters[2] directly.
				for(int i=0; i<nData; i++) {
					double deltaTime_i = deltaTimes[i];
					double dTA_i = tempA - temp0;
					double dTB_i = tempB - temp0;
					dTAVec[i] = dTA_i;
					dTBVec[i] = dTB_i;
					
					double bathTemp_i = bathTemperatures[i];

					// The heatsink relaxes toward the bath temperature and is also driven by both
					// ampoule differences.
					temp0 += (
						(bathTemp_i - temp0) *dTHeatsinkDTOverDTBathParam + 
						dTA_i *dTHeatsinkDTOverDTAParam +
						dTB_i *dTHeatsinkDTOverDTBParam) * deltaTime_i;
					
					double outputA = outputSideA[i];

					// The side-A difference decays at rate 1/parameters[6] and is driven by
					// outputA scaled by paramCa; side B mirrors this.
					tempA += (-dTA_i *dTaDTOverTempParam + outputA * paramCa) * deltaTime_i;

					double outputB = outputSideB[i];

					tempB += (-dTB_i *dTbDTOverTempParam + outputB * paramCb) * deltaTime_i;
				}
				
				// The voltage slope and offset are refitted for every trial, so they are not
				// solver parameters.
				m_dTToUA = CalculateTempToVolt(uMeasuredSideA, dTAVec, knownUAToDT);
				m_dTToUB = CalculateTempToVolt(uMeasuredSideB, dTBVec, knownUBToDT);

				double uToDTA = m_dTToUA.U_T;
				double u_0A = m_dTToUA.U_0;
				double uToDTB = m_dTToUB.U_T;
				double u_0B = m_dTToUB.U_0;
				
				if (double.IsNaN(uToDTA) || double.IsInfinity(uToDTA) || double.IsNaN(uToDTB) || double.IsInfinity(uToDTB)) {
					return ErrorVector.Illegal;
				}
				
				int index = 0;
				for(int i=0; i<nData; i++) {
					// Each residual is the measured value minus the fitted line. Side A fills the
					// even indices and side B the odd ones.
					tmpRetVec[index++] = uMeasuredSideA[i] - dTAVec[i] * uToDTA - u_0A;
					tmpRetVec[index++] = uMeasuredSideB[i] - dTBVec[i] * uToDTB - u_0B;
				}

				return new ErrorVector(tmpRetVec);
			}

			/// <summary>
			/// Reflects the most recent evaluate call, which is why Solve re-evaluates the solution
			/// before calling this. The measured arrays are cloned so callers cannot alter the
			/// Evaluator's copies.
			/// </summary>
			internal Fit GetLastFit() {
				double [] uEstimatedSideA = new double [nData];
				double [] uEstimatedSideB = new double [nData];
				double uToDTA = m_dTToUA.U_T;
				double u_0A = m_dTToUA.U_0;
				double uToDTB = m_dTToUB.U_T;
				double u_0B = m_dTToUB.U_0;
				for(int i=0; i<nData; i++) {
					uEstimatedSideA[i] = u_0A + dTAVec[i] * uToDTA;
					uEstimatedSideB[i] = u_0B + dTBVec[i] * uToDTB;
				}

				return new Fit(
					(double [])uMeasuredSideA.Clone(), 
					(double [])uMeasuredSideB.Clone(), 
					uEstimatedSideA,
					uEstimatedSideB);
			}
		}

		#endregion

		/// <summary>
		/// A Struct for containing the U_T and U_0 of an uMeasured to dT line
		/// </summary>
		private struct TempToVolt {
			/// <summary>
			/// The constructor takes (offset, slope), which is the reverse of the field order.
			/// </summary>
			internal readonly double U_T;
			internal readonly double U_0;

			internal TempToVolt(double u_0, double u_T) {
				U_0 = u_0; 
				U_T = u_T;
			}
		}
		


		#region Instance Variables

		/// <summary>
		/// Set by the first inputRaw call; beginFit does not reset hasTimeOrigin, so later rounds
		/// keep the first origin.
		/// </summary>
		private double timeOrigin;
		private bool hasTimeOrigin = false;

		private double bathTemperatureOrigin;

		private IDoubleVector timeData;
		private IDoubleVector bathData;
		
		private IDoubleVector uAData;
		private IDoubleVector uBData;
		private IDoubleVector pAData;
		private IDoubleVector pBData;

		#endregion

		/// <summary>
		/// These are the positions in the solver's parameter vector, shared by Solve and
		/// Evaluator.evaluate.
		/// </summary>
		private const int INDEX_T_HEATSINK_0 = 0;
		private const int INDEX_T_A_0 = 1;
		private const int INDEX_T_B_0 = 2;

		private const int INDEX_DTHEATSINKDT_OVER_DTBATH = 3;
		private const int INDEX_DTHEATSINKDT_OVER_DTA = 4;
		private const int INDEX_DTHEATSINKDT_OVER_DTB = 5;

		private const int INDEX_DTA_OVER_DTADT = 6;
		private const int INDEX_DTB_OVER_DTBDT = 7;

		private const int INDEX_CA = 8;
		private const int INDEX_CB = 9;

		private const int NUM_PARAMETERS = 10;
		
		#region Constructors

		public TemperatureDynamicsTrainer() 
		{
		}


		/// <summary>
		/// Each call replaces all six vectors with empty ones, dropping any earlier samples.
		/// </summary>
		private void createBuffers() {
			timeData = new ArrayDoubleVector();
			bathData = new ArrayDoubleVector();
			uAData = new ArrayDoubleVector();
			uBData = new ArrayDoubleVector();
			pAData = new ArrayDoubleVector();
			pBData = new ArrayDoubleVector();
		}


		/// <summary>
		/// After this, inputRaw throws until beginFit recreates the buffers.
		/// </summary>
		private void freeBuffers() {
			timeData = null;
			bathData = null;
			uAData = null;
			uBData = null;
			pAData = null;
			pBData = null;
		}

		#endregion

		public void beginFit()
		{
			createBuffers();
		}

		/// <summary>
		/// Requires beginFit first. Time and bath temperature are stored relative to the first
		/// sample: a first sample at time 100 with bath 25.0 followed by one at 130 with bath 25.2
		/// stores (0, 0) and then (30, 0.2). Voltages and outputs are stored as given.
		/// </summary>
		public void inputRaw(
					double _time, double uA, double uB, 
					double pOutA, double pOutB,
					double bathTemperature) {
			if (! hasTimeOrigin) {
				timeOrigin = _time;
				bathTemperatureOrigin = bathTemperature;
				hasTimeOrigin = true;
			}
			
			timeData.Add(_time - timeOrigin);
			
			bathData.Add(bathTemperature - bathTemperatureOrigin);

			uAData.Add(uA);
			uBData.Add(uB);
			pAData.Add(pOutA);
			pBData.Add(pOutB);
		}


		#region The Solve() and Solution() methods
		
		/// <summary>
		/// Returns null when the solver finds no solution or when anything throws, including empty
		/// input.
		/// </summary>
		public TemperatureDynamicsSolution Solve(
					double tauHeatsinkGuess, double tauAmpouleGuess, double ampouleHeatCapacityGuess,
					DoubleEx knownUAToDT, DoubleEx knownUBToDT,
					bool returnFit) {
			try {
				Evaluator evaluateF = new Evaluator(this);
				if (knownUAToDT.Valid)
				{
					evaluateF.KnownUAToDT = knownUAToDT;
				}
				if (knownUBToDT.Valid)
				{
					evaluateF.KnownUBToDT = knownUBToDT;
				}
				freeBuffers();
				
				MultiNewtonRaphsonSolver newtonSolver = new MultiNewtonRaphsonSolver(200);
				double [] guessVec = new double [NUM_PARAMETERS];
				
				guessVec[INDEX_T_HEATSINK_0] = 0;
				guessVec[INDEX_T_A_0] = 0;
				guessVec[INDEX_T_B_0] = 0;

				// All three heatsink rates start at 1/tauHeatsinkGuess; for example 3600 gives
				// about 0.000278.
				guessVec[INDEX_DTHEATSINKDT_OVER_DTBATH] = 1/tauHeatsinkGuess;
				guessVec[INDEX_DTHEATSINKDT_OVER_DTA] = 1/tauHeatsinkGuess;
				guessVec[INDEX_DTHEATSINKDT_OVER_DTB] = 1/tauHeatsinkGuess;

				double tmpTAGuess = tauAmpouleGuess;
				// These slots hold the time constant itself, because evaluate inverts them, unlike
				// the heatsink slots, which hold rates.
				guessVec[INDEX_DTA_OVER_DTADT] = tmpTAGuess;
				guessVec[INDEX_DTB_OVER_DTBDT] = tmpTAGuess;

				// Stores the reciprocal of the heat-capacity guess, so a guess of 1/6 becomes 6.
				guessVec[INDEX_CA] = 1 / ampouleHeatCapacityGuess;
				guessVec[INDEX_CB] = 1 / ampouleHeatCapacityGuess;


				double [] guessVecDeltas = new double [NUM_PARAMETERS];
				double DEFAULT_TEMP_DELTA = 0.000001;

				// Steps are 1/1000 of each guess. The temperature slots start at 0, which would
				// give a zero step, so they get a fixed small step instead.
				for(int v=0; v<NUM_PARAMETERS; v++) {
					guessVecDeltas[v] = guessVec[v] / 1000;
				}
				// special for temperature
				guessVecDeltas[INDEX_T_HEATSINK_0] = DEFAULT_TEMP_DELTA;
			    guessVecDeltas[INDEX_T_A_0] = DEFAULT_TEMP_DELTA;     
			    guessVecDeltas[INDEX_T_B_0] = DEFAULT_TEMP_DELTA;     
				
				double[] solution = newtonSolver.solve(evaluateF, guessVec, guessVecDeltas);

				if (solution == null) {
					return null;
				}

				// Re-evaluating at the solution makes the Evaluator's slopes and dT arrays match
				// it rather than the solver's last trial.
				ErrorVector finalError = evaluateF.evaluate(solution);

				TemperatureDynamics result = new TemperatureDynamics();
				result.DTBathToDTDt = solution[INDEX_DTHEATSINKDT_OVER_DTBATH];
				// The reported volt-to-temperature factors are reciprocals of the fitted slopes,
				// and each per-side rate is scaled by that factor.
				result.uAToDT = 1 / evaluateF.m_dTToUA.U_T;
				result.uBToDT = 1 / evaluateF.m_dTToUB.U_T;
				result.uAToDTDt = result.uAToDT * solution[INDEX_DTHEATSINKDT_OVER_DTA];
				result.uBToDTDt = result.uBToDT * solution[INDEX_DTHEATSINKDT_OVER_DTB];
				result.tauA = solution[INDEX_DTA_OVER_DTADT];
				result.tauB = solution[INDEX_DTB_OVER_DTBDT];

				Fit fit = null;
				if (returnFit) {
					fit = evaluateF.GetLastFit();
				}
				
				double sumSqError = finalError.SumSqError();

				// The RMS of all residuals: the sum of squares divided by the residual count.
				double stdDev = Math.Sqrt( sumSqError / finalError.Count );

				return new TemperatureDynamicsSolution(result, stdDev, fit);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Same as Solve without the fit arrays; it returns only the dynamics, or null.
		/// </summary>
		public TemperatureDynamics solve(
					double tauHeatsinkGuess, double tauAmpouleGuess, double ampouleHeatCapacityGuess,
					DoubleEx knownUAToDT, DoubleEx knownUBToDT) {
			TemperatureDynamicsSolution solution = Solve( 
					tauHeatsinkGuess, tauAmpouleGuess, ampouleHeatCapacityGuess,
					knownUAToDT, knownUBToDT,
					false);
			if (solution == null) {
				return null;
			}
			return solution.Dynamics;
		}

		/// <summary>
		/// A struct containing a TemperatureDynamics and the stddev of the result
		/// </summary>
		public class TemperatureDynamicsSolution {
			public readonly TemperatureDynamics Dynamics;
			public readonly double StdDev;
			/// <summary>
			/// Null unless Solve was called with returnFit true.
			/// </summary>
			public readonly Fit Fit;

			internal TemperatureDynamicsSolution(TemperatureDynamics dynamics, double stdDev, Fit fit) {
				Dynamics = dynamics;
				StdDev = stdDev;
				Fit = fit;
			}
		}

		/// <summary>
		/// A class containing the results of our fit of ampoule temperature
		/// There are four parallel double arrays in this class
		/// </summary>
		public class Fit {
			/// <summary>
			/// All four arrays are indexed by sample, in input order.
			/// </summary>
			public readonly double [] UMeasuredSideA;
			public readonly double [] UMeasuredSideB;
			public readonly double [] UEstimatedSideA;
			public readonly double [] UEstimatedSideB;

			internal Fit(double [] uMeasuredSideA, double [] uMeasuredSideB, double [] uEstimatedSideA, double [] uEstimatedSideB) {
				UMeasuredSideA = uMeasuredSideA;
				UMeasuredSideB = uMeasuredSideB;
				UEstimatedSideA = uEstimatedSideA;
				UEstimatedSideB = uEstimatedSideB;
			}
		}

		#endregion

		/// <summary>
		/// Reads an int32 record count followed by six doubles per record: time, bath, uA, uB,
		/// outputA, outputB. It writes these tab-separated, one record per line, to a .txt file
		/// beside the input. IOException is swallowed.
		/// </summary>
		private void translateFile(String filename) {
			try {
				FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
				BinaryReader reader = new BinaryReader(fileStream);
				
				StringBuilder sb = new StringBuilder();
				int vecLen = reader.ReadInt32();
				for(int i=0; i<vecLen; i++) {
					double time = reader.ReadDouble();
					double bathTemp = reader.ReadDouble();
					double uA = reader.ReadDouble();
					double uB = reader.ReadDouble();
					double outputSideA = reader.ReadDouble();
					double outputSideB = reader.ReadDouble();
					sb.Append(time);
					sb.Append('\t');
					sb.Append(bathTemp);
					sb.Append('\t');
					sb.Append(uA);
					sb.Append('\t');
					sb.Append(uB);
					sb.Append('\t');
					sb.Append(outputSideA);
					sb.Append('\t');
					sb.Append(outputSideB);
					sb.Append("\r\n");
				}
			
				String txtFilename = FileUtilities.stripExtension(filename) + ".txt";
				String data = sb.ToString();
				DataSetFile.writeStringFile(txtFilename, data);
			} catch (IOException) {
			}
		}

		/// <summary>
		/// Reads the same binary layout as translateFile. Voltages are divided by the constant
		/// below before fitting, and the guesses passed to solve are 3600, 100 and 1/6 with no
		/// known slopes.
		/// </summary>
		public void trainToFile(String filename) {
			beginFit();

			double calorimeterCalibrationConstant = 1.87408670868045;

			try {
				FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
				BinaryReader reader = new BinaryReader(fileStream);
				
				int vecLen = reader.ReadInt32();
				for(int i=0; i<vecLen; i++) {
					double time = reader.ReadDouble();
					double bathTemp = reader.ReadDouble();
					double uA = reader.ReadDouble();
					double uB = reader.ReadDouble();
					double outputSideA = reader.ReadDouble();
					double outputSideB = reader.ReadDouble();
				
					uA /= calorimeterCalibrationConstant;
					uB /= calorimeterCalibrationConstant;
					
					// The file order puts bath temperature second, while inputRaw takes it last.
					inputRaw(time, uA, uB, outputSideA, outputSideB, bathTemp);
				}
			
				DoubleEx knownUAToDT = DoubleEx.Undefined;
				DoubleEx knownUBToDT = DoubleEx.Undefined;

				solve(3600, 100, 1 / 6.0, knownUAToDT, knownUBToDT);
			} catch (IOException x) {
				Unexpected.exception(x);
			}
		}
		

		
	}

	/// <summary>
	/// Limits how often a reading is resent: a change above 0.010 triggers a resend, subject to a
	/// minimum spacing, and otherwise a resend happens after more than 60 time units.
	/// </summary>
	class TemperatureAndTimeMonitor
	{
		private const double RESEND_TEMPERATURE_DELTA = 0.010;
		private const double RESEND_TIME_INTERVAL = 60;

		private SettableDouble timeLastResend = new SettableDouble();
		private SettableDouble tempLastResend = new SettableDouble();
		private SettableDouble timeLastTempResend = new SettableDouble();

		private double minIntervalTemperatureResend = 1;
		
		public double MinIntervalTemperatureResend
		{
			get { return minIntervalTemperatureResend; }
			set { minIntervalTemperatureResend = value; }
		}

		/// <summary>
		/// Updates the last-sent time and temperature, but not timeLastTempResend.
		/// </summary>
		public void Set(double time, double temperature)
		{
			timeLastResend.Set(time);
			tempLastResend.Set(temperature);
		}
		

		/// <summary>
		/// This function returns true if we should resend the log record
		/// to the client. This function is here to reduce the amount of communication
		/// required across the network yet still deliver the appearance of a real-time
		/// connection.
		/// </summary>
		/// <param name="time"></param>
		/// <param name="temperature"></param>
		/// <returns></returns>
		internal bool shouldResend(double time, double temperature) {
			// The first call only records the time and returns false.
			if (! timeLastResend.isValid()) {
				timeLastResend.Set(time);
				return false;
			}
			
			// A NaN reading is resent, and stored, only once some temperature has been sent
			// before.
			if (double.IsNaN(temperature)) {
				if (! tempLastResend.isValid()) {
					return false;
				} else {
					Set(time, temperature);
					return true;
				}
			}

			if (! tempLastResend.isValid()) {
				Set(time, temperature);
				return true;
			}

			// For example, with 20.000 last sent, a reading of 20.015 differs by 0.015, which
			// exceeds 0.010. If the last temperature-triggered resend was at 100 and now is 100.5,
			// the default 1-unit minimum suppresses it.
			if (Math.Abs(temperature - tempLastResend.Get()) > RESEND_TEMPERATURE_DELTA) {
				if (timeLastTempResend.isValid() && 
					Math.Abs(time - timeLastTempResend.Get()) < minIntervalTemperatureResend) {
					// not enough time has passed since last temperature resend...
					return false;
				}
				Set(time, temperature);
				timeLastTempResend.Set(time);
				return true;
			}
			
			// Periodic fallback: with the last resend at 0, a call at 61 resends and resets the
			// time.
			if (time - timeLastResend.Get() > RESEND_TIME_INTERVAL) {
				Set(time, temperature);
				return true;
			}
			
			return false;
		}
	}
}
