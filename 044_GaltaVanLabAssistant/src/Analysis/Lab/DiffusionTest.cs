/*
 * Fits a diffusion constant to a measured heatflow trace. Main reads paired raw and panel data
 * files and turns the panel's external value into a delayed, first-order-smoothed concentration.
 * It then cuts a window around the first transition and passes times, concentrations and readouts
 * to an Evaluator. For each trial D, the Evaluator resets a diffusion simulator and an ampoule
 * filter, steps both through every sample, and least-squares fits a gain and offset that map
 * simulated flow onto the readouts, while a MultiNewtonRaphsonSolver searches D. The simulators
 * keep state between step calls, so reset has to come before every pass.
 */
using System;
using System.IO;
using System.Text;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.Lab {
	public class DiffusionTest {

		/// <summary>
		/// One sample: time relative to the first sample, measured heatflow, and the external
		/// value. After calculateConcentrations, external holds the smoothed concentration instead.
		/// </summary>
		struct HeatflowAndExternal {
			internal double time;
			internal double heatflow;
			internal double external;
		}

		/// <summary>
		/// reset sets D and discards the previous state. step advances by stepTime with the given
		/// outside concentration and returns the flow leaving the far side.
		/// </summary>
		interface DiffusionSimulator {
			void reset(double diffusionConstant);
			double step(double concOutside, double stepTime);
		}

		/// <summary>
		/// Explicit finite-difference diffusion across width on nSlots points. Slot 0 is driven by
		/// the outside concentration, and the last slot is never written, so it stays at 0.
		/// maxStepTime caps each internal step because this explicit update is only stable while
		/// deltaMul*dt stays at or below 0.5.
		/// </summary>
		class BruteForceSimulator : DiffusionSimulator {
			double width;
			int nSlots;
			double maxStepTime;
			/// <summary>
			/// The index of the far slot, which is also the number of intervals between slots.
			/// </summary>
			int nSlotsMinus1;
			double[] concState;
			double[] tmpDelta1;
			double diffusionConstant;
			double deltaMul, diffMul;
			bool isInitialized;

			internal BruteForceSimulator(double width, int nSlots, double maxStepTime) {
				this.width = width;
				this.nSlots = nSlots;
				this.maxStepTime = maxStepTime;
				this.nSlotsMinus1 = nSlots - 1;

				concState = new double[nSlots];
				tmpDelta1 = new double[nSlots];
			}

			public void reset(double diffusionConstant) {
				this.diffusionConstant = diffusionConstant;
				// Only interior slots are cleared, since slot 0 is overwritten on every step and
				// the last slot is never changed.
				for (int i=1; i<nSlotsMinus1; i++) {
					concState[i] = 0;
				}
				// For example, width 5.5e-5 with 10 slots gives 9 intervals of about 6.11e-6.
				double slotWidth = width/nSlotsMinus1;
				deltaMul = diffusionConstant/(slotWidth*slotWidth);
				diffMul = -diffusionConstant/slotWidth;
				isInitialized = false;
			}

			/// <summary>
			/// Starts from the steady-state linear ramp instead of an empty slab, so the first
			/// output is already a steady flow. With 10 slots and concState[0] = 1, slot 3 gets
			/// (9-3)/9 ≈ 0.667.
			/// </summary>
			void initializeInitialFlow() {
				for (int i=1; i<nSlotsMinus1; i++) {
					concState[i] = concState[0]*(nSlotsMinus1 - i)/nSlotsMinus1;
				}
				isInitialized = true;
			}

			/// <summary>
			/// Deltas are collected in a separate pass so that every slot is updated from its
			/// neighbours' old values, not from values already changed in the same step.
			/// </summary>
			void iterateState(double dt) {
				double dtMul = deltaMul*dt;
				for (int i=1; i<nSlotsMinus1; i++) {
					tmpDelta1[i] = (concState[i - 1] + concState[i + 1] - 2*concState[i])*dtMul;
				}

				for (int i=1; i<nSlotsMinus1; i++) {
					concState[i] += tmpDelta1[i];
				}
			}

			public double step(double concOutside, double dt) {
				concState[0] = concOutside;
				if (!isInitialized) {
					initializeInitialFlow();
				}

				// Splits dt into chunks no larger than maxStepTime. With a limit of 1.3, dt = 3
				// runs as 1.3, 1.3 and 0.4, while dt = 0 runs no iteration and only reads the
				// flow.
				while (dt > 0) {
					double iterationStepTime = dt;
					if (iterationStepTime > maxStepTime) {
						iterationStepTime = maxStepTime;
					}

					iterateState(iterationStepTime);
					dt -= iterationStepTime;
				}
				// Fick's law on the last interval gives the flow out of the far face.
				double lastDelta = concState[nSlotsMinus1] - concState[nSlotsMinus1 - 1];
				return diffMul*lastDelta;
			}
		}

		/// <summary>
		/// Computes the flow as a convolution of the stored outside-concentration history with a
		/// tabulated impulse response. The table is built for convolutionDiffConst, whose diffusion
		/// time width²/(4D) is 100 time units. Because the response depends on time only through
		/// D·t/width², stepping rescales elapsed time into table units: with D equal to
		/// convolutionDiffConst, one time unit is one table entry.
		/// </summary>
		class DGreenFnSimulator : DiffusionSimulator {
			double width;
			double convolutionDiffConst;
			double[] convolution;
			double[] concentrationHistory = new double[0];
			double[] dtHistory = new double[0];
			double[] timeHistory = new double[0];
			int historyLength;
			double accTime;
			double stepping;

			internal DGreenFnSimulator(double width) {
				this.width = width;
				precalculateConvolution();
			}

			void precalculateConvolution() {
				// Entry i-1 holds the increase of the unit step response between times i-1 and i,
				// with the response at time 0 taken as 0.
				int maxTime = 1000;
				convolution = new double[maxTime];
				const double defaultDiffConst = 100;
				convolutionDiffConst = width*width/(4*defaultDiffConst);
				double lastFlow = 0;
				for (int i=1; i<=maxTime; i++) {
					double stepFlow = testCalcStepFlow(i, 1.0, width, convolutionDiffConst);
					convolution[i - 1] = stepFlow - lastFlow;
					lastFlow = stepFlow;
				}
			}

			public void reset(double diffusionConstant) {
				historyLength = 0;
				stepping = diffusionConstant/convolutionDiffConst;
				accTime = 0;
			}

			public double step(double concOutside, double dt) {
				// Grows all three histories together, from 0 to 5, then 15, then 35 entries, and
				// so on.
				if (historyLength >= concentrationHistory.Length) {
					int newLength = historyLength*2 + 5;
					concentrationHistory = MemUtilities.realloc(concentrationHistory, newLength);
					dtHistory = MemUtilities.realloc(dtHistory, newLength);
					timeHistory = MemUtilities.realloc(timeHistory, newLength);
				}
				concentrationHistory[historyLength] = concOutside;
				dtHistory[historyLength] = dt;
				timeHistory[historyLength++] = accTime;

				double sum = 0;
				int index = historyLength - 1;
				// The pre-decrement skips the sample just stored, whose elapsed time is 0, and
				// walks back to older samples. Once one sample falls past the table, every older
				// one does too, so the loop breaks.
				while (--index >= 0) {
					double convIndex = (accTime - timeHistory[index])*stepping;
					int cindex1 = (int) convIndex;
					if (cindex1 + 1 >= convolution.Length) {
						break;
					}
					double cindex1Frac = convIndex - cindex1;
					// Linear interpolation between neighbouring entries: a convIndex of 3.25 gives
					// 0.75·conv[3] + 0.25·conv[4].
					double conv = convolution[cindex1]*(1 - cindex1Frac) + convolution[cindex1 + 1]*cindex1Frac;
					sum += conv*concentrationHistory[index]*dtHistory[index];
				}

				// Advanced after storing, so each recorded time is the start of its own step.
				accTime += dt;

				return sum;
			}
		}

		/// <summary>
		/// Lag between produced and measured heat. With one constant it is a first-order filter
		/// solved exactly. Otherwise it solves tau1·tau2·y'' + (tau1+tau2)·y' + y = input by
		/// forward Euler, with body2 holding y'. The first step sets body1 to the input so the
		/// filter starts settled.
		/// </summary>
		class AmpouleSimulator {
			internal AmpouleSimulator(double tau1) {
				tau1PlusTau2 = tau1;
				singleTimeConstant = true;
			}

			internal AmpouleSimulator(double tau1PlusTau2, double tau1MulTau2) {
				this.tau1PlusTau2 = tau1PlusTau2;
				this.tau1MulTau2 = tau1MulTau2;
				// A zero product falls back to a single constant equal to the sum.
				this.singleTimeConstant = tau1MulTau2 == 0;
			}

			public void reset() {
				body1 = 0;
				body2 = 0;
				isInitialized = false;
			}

			void initializeInitialFlow(double heatProduction) {
				body1 = heatProduction;
				body2 = 0;
				isInitialized = true;
			}

			public double step(double heatProduction, double dt) {
				if (!isInitialized) {
					initializeInitialFlow(heatProduction);
				}
				if (singleTimeConstant) {
					double tau = tau1PlusTau2;
					// A zero tau makes e zero, so the output follows the input immediately.
					double e = tau == 0 ? 0 : Math.Exp(-dt/tau);
					body1 = body1*e + heatProduction*(1 - e);
				} else {
					// The second derivative is taken from the old body1 and body2 before either is
					// updated.
					double d2body1dt2 = (heatProduction - body1 - tau1PlusTau2*body2)/tau1MulTau2;
					double dbody1dt = body2;
					body1 += dbody1dt*dt;
					body2 += d2body1dt2*dt;
				}
				return body1;
			}

			bool singleTimeConstant;
			double tau1PlusTau2;
			double tau1MulTau2;
			double body1, body2;
			bool isInitialized;
		}

		/// <summary>
		/// Serves both as a scalar function returning the squared error and as a vector function
		/// returning residuals, running the same simulation for each. The gain k and offset m are
		/// solved linearly inside every call, so the outer solver only searches D.
		/// </summary>
		class Evaluator : SingleParameterFunction, MultiParameterFunction {
			internal Evaluator(DiffusionSimulator simulator, AmpouleSimulator ampouleSimulator, double[] times, double[] concentrations, double[] readouts) {
				this.simulator = simulator;
				this.ampouleSimulator = ampouleSimulator;
				this.concentrations = concentrations;
				this.readouts = readouts;
				
				int n = readouts.Length;
				stepTimes = new double[n];
				// The first step time is 0, so the first sample only initialises the simulators.
				// Times 0, 1 and 2.5 give steps 0, 1 and 1.5.
				for (int i=0; i<n; i++) {
					double lastTime = i > 0 ? times[i - 1] : times[0];
					stepTimes[i] = times[i] - lastTime;
				}
				flows = new double[n];
				resultVec = new double[n];
				// Two unknowns: each row [flow, 1] fits readout ≈ k·flow + m.
				fitter = new LeastSquareFitter(2);
			}
			
			public ErrorVector evaluate(double[] parameters) {
				double D = parameters[0];
				// Both simulators carry state from the previous call and must be reset before
				// replaying the samples.
				simulator.reset(D);
				ampouleSimulator.reset();
				fitter.beginFit();
				for (int i=0; i<readouts.Length; i++) {
					
					double stepTime = stepTimes[i];
					double flow0 = simulator.step(concentrations[i], stepTime);
					double flow1 = ampouleSimulator.step(flow0, stepTime);
					flows[i] = flow1;
					tmpLine[0] = flow1;
					tmpLine[1] = 1.0;
					fitter.addLine(tmpLine, readouts[i]);
				}
				double[] solution = fitter.solve();
				double k = solution[0];
				double m = solution[1];
				double sqSum = 0;
				for (int i=0; i<readouts.Length; i++) {
					double calculated = flows[i]*k + m;
					double err = calculated - readouts[i];
					resultVec[i] = err;
					sqSum += err*err;
				}
				lastFlowToHeatflow = k;
				lastHeatflowOffset = m;
				Console.WriteLine("sqSum: " + sqSum + "  D: " + D);
				return new ErrorVector(resultVec);
			}

			public double evaluate(double D) {
				simulator.reset(D);
				ampouleSimulator.reset();
				fitter.beginFit();
				for (int i=0; i<readouts.Length; i++) {
					
					double stepTime = stepTimes[i];
					double flow0 = simulator.step(concentrations[i], stepTime);
					double flow1 = ampouleSimulator.step(flow0, stepTime);
					flows[i] = flow1;
					tmpLine[0] = flow1;
					tmpLine[1] = 1.0;
					fitter.addLine(tmpLine, readouts[i]);
				}
				double[] solution = fitter.solve();
				double k = solution[0];
				double m = solution[1];
				double sqSum = 0;
				for (int i=0; i<readouts.Length; i++) {
					double calculated = flows[i]*k + m;
					double err = calculated - readouts[i];
					sqSum += err*err;
				}
				lastFlowToHeatflow = k;
				lastHeatflowOffset = m;
				Console.WriteLine("sqSum: " + sqSum + "  D: " + D);
				return sqSum;
			}
			
			DiffusionSimulator simulator;
			AmpouleSimulator ampouleSimulator;
			double[] stepTimes;
			
			double[] concentrations;
			double[] readouts;
			double[] flows;
			double[] resultVec;
			double[] tmpLine =new double[2];
			
			LeastSquareFitter fitter;
			
			/// <summary>
			/// Gain and offset from the most recent evaluate call, whichever overload was used.
			/// </summary>
			internal double lastFlowToHeatflow;
			internal double lastHeatflowOffset;
		}

		/// <summary>
		/// Series for the flow leaving the far face of a slab of width w, held at zero, after the
		/// near face steps to conc at time 0. The loop sums (-1)^n·exp(-n²π²Dt/w²) for n = 1 to
		/// 999. At large time the sum tends to 0, leaving the steady flow D·conc/w.
		/// </summary>
		static double testCalcStepFlow(double time, double conc, double width, double diffConst) {
			double w = width;
			double sum = 0;
			double mul = Math.Pow(Math.PI/w, 2)*diffConst;
			for (int n=1; n <1000; n++) {
				double nn = n*n*mul;
				double e = Math.Exp(-nn*time);
				if ((n&1) != 0) {
					sum -= e*(1);
				} else {
					sum += e*(1);
				}
			}
			double flowMul = -(1 + 2*sum)*conc/w;
			return -diffConst*flowMul;
		}

		/// <summary>
		/// Reads time and value pairs from both files in lockstep and throws if any time differs.
		/// The loop ends when the raw stream ends, and times are shifted so the first sample is at
		/// 0.
		/// </summary>
		static HeatflowAndExternal[] readFileSet(string rawFilename, string panelFilename) {
			Stream rawInput = DataSetFile.openInputStream(rawFilename);
			Stream panelInput = DataSetFile.openInputStream(panelFilename);
			StringDatasetInputStream rawDS = new StringDatasetInputStream(rawInput);
			StringDatasetInputStream panelDS = new StringDatasetInputStream(panelInput);
			ArrayDoubleVector times = new ArrayDoubleVector();
			ArrayDoubleVector heatflows = new ArrayDoubleVector();
			ArrayDoubleVector externals = new ArrayDoubleVector();
			double timeStart=0;
			bool hadFirstSample = false;
			while (!rawDS.endOfStream()) {
				double rawTime = rawDS.readRawDouble();
				double panelTime = panelDS.readRawDouble();
				if (rawTime != panelTime) {
					throw new Exception("Times were not equal");
				}
				if (!hadFirstSample) {
					timeStart = rawTime;
				}
				hadFirstSample = true;
				double rawHeatflow = rawDS.readRawDouble();
				double panelExternal = panelDS.readRawDouble();
				times.Add(rawTime - timeStart);
				heatflows.Add(rawHeatflow);
				externals.Add(panelExternal);
			}
			rawDS.Dispose();
			panelDS.Dispose();
			
			int len = times.Count;
			HeatflowAndExternal[] samples = new HeatflowAndExternal[len];
			for (int i=0; i<len; i++) {
				samples[i].time = times[i];
				samples[i].heatflow = heatflows[i];
				samples[i].external = externals[i];
			}
			return samples;
		}

		static HeatflowAndExternal[] readFiles(string rawFilename) {
			int rawIndex = rawFilename.IndexOf("raw");
			// Replaces the first "raw" in the whole path, so "raw 55µm 2.dat" becomes "panel 55µm
			// 2.dat". If the path has no "raw", IndexOf returns -1 and Substring throws.
			string panelFilename = rawFilename.Substring(0, rawIndex) + "panel" + rawFilename.Substring(rawIndex + "raw".Length);
			return readFileSet(rawFilename, panelFilename);
		}

		static HeatflowAndExternal[] calculateConcentrations(HeatflowAndExternal[] data, double tau, int delay) {
			// The struct elements are copied by value, so rewriting concs leaves data unchanged.
			HeatflowAndExternal[] concs = (HeatflowAndExternal[]) data.Clone();
			double concentration = 0;
			double accTime = 0;
			double lastExternal = 0;
			for (int i=0; i<data.Length; i++) {
				double time = data[i].time;
				double dt = time - accTime;
				double e = Math.Exp(-dt/tau);
				// The delay counts samples, not time units. Indices before the start reuse sample
				// 0.
				int delayedIndex = i - delay;
				if (delayedIndex < 0) {
					delayedIndex = 0;
				}
				double external = data[delayedIndex].external/100;
				if (double.IsNaN(external)) {
					external = lastExternal;
				}
				// With dt = 1 and tau = 180, e ≈ 0.99446, so each sample moves the concentration
				// about 0.55% of the way towards the external value, itself scaled down by 100.
				concentration = e*concentration + (1 - e)*external;
				concs[i].external = concentration;
				accTime = time;
				lastExternal = external;
			}
			return concs;
		}

		/// <summary>
		/// Records index i when a non-NaN value differs from the previous non-NaN value and the
		/// comparison before it was equal. For 0, 0, 5, 5, 7 this yields 2 and 4, while 0, 5, 7
		/// yields nothing. An empty array throws at rawData[0].
		/// </summary>
		static int[] findTransitions(HeatflowAndExternal[] rawData) {
			IntVector transitions = new IntVector();
			double firstDouble = rawData[0].external;
			bool normal = true;
			for (int i=1; i<rawData.Length; i++) {
				double newDouble = rawData[i].external;
				if (!double.IsNaN(newDouble)) {
					if (newDouble != firstDouble) {
						if (!normal) {
							transitions.Add(i);
						}
						normal = true;
					} else {
						normal = false;
					}
					firstDouble = newDouble;
				}
			}
			return transitions.ToArray();
		}

		static HeatflowAndExternal[] snip(HeatflowAndExternal[] data, int startIndex, int length) {
			// A negative start trims the front. A start of -60 with length 3600 becomes start 0
			// with length 3540, and the length is also clipped at the end of data.
			if (startIndex < 0) {
				length += startIndex;
				startIndex = 0;
			}
			if (startIndex + length > data.Length) {
				length = data.Length - startIndex;
			}
			HeatflowAndExternal[] snippedData = new HeatflowAndExternal[length];
			for (int i=0; i<length; i++) {
				snippedData[i] = data[startIndex + i];
			}
			return snippedData;
		}

		static void export(DiffusionSimulator simulator, AmpouleSimulator ampouleSimulator, double diffConst, double flow2Heatflow, double heatflowOffset, HeatflowAndExternal[] data, string destFilename) {
			simulator.reset(diffConst);
			ampouleSimulator.reset();
			StringBuilder builder = new StringBuilder();
			// Each sample is stepped by 1 time unit whatever the sample times are. Applying the
			// gain before the ampoule filter gives the same result as applying it after, because
			// the filter is linear.
			double stepTime = 1;
			for (int i=0; i<data.Length; i++) {
				double concentration = data[i].external;
				double flow = simulator.step(concentration, stepTime);
				double calcedHeatflow = flow*flow2Heatflow;
				double calcedSmoothedHeatflow = ampouleSimulator.step(calcedHeatflow, stepTime) + heatflowOffset;
				builder.Append(data[i].time + signalStart);
				builder.Append("\t");
				builder.Append(calcedSmoothedHeatflow.ToString(System.Globalization.CultureInfo.InvariantCulture));
				builder.Append("\n");
			}
			DataSetFile.writeStringFile(destFilename, builder.ToString());
		}
		const double signalStart = 600;

		public static void Main(string[] args) {
			string dir = "c:\\Documents and settings\\labuser\\mina dokument\\results\\series\\";

			HeatflowAndExternal[] rawData = readFiles(dir + "raw 55µm 2.dat");
			int[] transitions = findTransitions(rawData);

			double tau = 180.0;
			// The delay is given in samples and is cast to int for calculateConcentrations.
			double delay = 258;

			HeatflowAndExternal[] concs = calculateConcentrations(rawData, tau, (int) delay);

			// The window begins 100 samples before the first transition. Without any transition,
			// transitions[0] throws.
			HeatflowAndExternal[] subset = snip(concs, transitions[0] - 100, 3600);

			double[] times = new double[subset.Length];
			double[] concentrations = new double[subset.Length];
			double[] readouts = new double[subset.Length];
			for (int i=0; i<subset.Length; i++) {
				times[i] = subset[i].time;
				readouts[i] = subset[i].heatflow;
				concentrations[i] = subset[i].external;
			}
			
			double width = 5.50e-5;

			double heatflowMax = 130;
			// A maxStepTime of 1.3 keeps each internal step within the limit of the explicit
			// scheme for the diffusion constants near the starting guess.
			BruteForceSimulator simulator = new BruteForceSimulator(width, 10, heatflowMax/100);

			double tau1 = 412.616;
			double tau2 = 7056.276;

			AmpouleSimulator ampouleSimulator = new AmpouleSimulator(tau1 + tau2, tau1*tau2);
			Evaluator evaluator = new Evaluator(simulator, ampouleSimulator, times, concentrations, readouts);

			MultiNewtonRaphsonSolver solver =
				new MultiNewtonRaphsonSolver(
					50
				);
			
			// The starting D gives a diffusion time of 130. For width 5.5e-5 this is 3.025e-9/520
			// ≈ 5.82e-12, and the solver is given a step of one ten-thousandth of that.
			double initialGuessD = width*width/(4*heatflowMax);
			double[] solution = solver.solve(evaluator, new double[]{initialGuessD*1.0}, new double[]{initialGuessD/10000});
			
			double solutionD = solution[0];
			double calculatedDiffusionTime = width*width/(4*solutionD);

			// Evaluating once more at the solution makes the stored gain and offset belong to
			// solutionD, not to the solver's last trial.
			evaluator.evaluate(solutionD);
			double flowToHeatflow = evaluator.lastFlowToHeatflow;
			double heatflowOffset = evaluator.lastHeatflowOffset;

			export(simulator, ampouleSimulator, solutionD, flowToHeatflow, heatflowOffset, subset, dir + "fit.dat");

			double dELI = solutionD*10000;
			Console.WriteLine("Diffusion constant: " + dELI);

			Console.WriteLine("tjohopp");
		}

		/// <summary>
		/// Builds synthetic readouts by driving the convolution simulator with a smoothed unit
		/// step, then fits them with the finite-difference simulator from twice the true D,
		/// printing the error before and after the fit.
		/// </summary>
		public static void Main2(string[] args) {

			double width = 25e-6;
			double diffusionTime = 200;
			// For width 25e-6 and a diffusion time of 200, this gives 6.25e-10/800 ≈ 7.81e-13.
			double diffConst = width*width/(4*diffusionTime);
			BruteForceSimulator bysimulator = new BruteForceSimulator(width, 10, diffusionTime/100);
			AmpouleSimulator ampouleSimulator = new AmpouleSimulator(412.6);
			DGreenFnSimulator simulator = new DGreenFnSimulator(width);
			simulator.reset(diffConst);
			ampouleSimulator.reset();

			double tau = 180.0;
			int times = 1000;
			double[] timeArr = new double[times];
			double[] conca = new double[times];
			double[] refConca = new double[times];
			double concentration = 0;
			double accTime = 0;
			for (int i=0; i<times; i++) {
				double time = i + 0.1;
				timeArr[i] = i;
				double stepConc = 1;
				// Sample times are offset by 0.1, so the first dt is 0.1 and every later one is 1.
				double dt = time - accTime;
				double e = Math.Exp(-dt/tau);
				concentration = concentration*e + stepConc*(1 - e);
				conca[i] = concentration;
				double internalConc = 2e-5*(1 - Math.Exp(-time/diffusionTime));
				refConca[i] = internalConc;
				double flow = simulator.step(concentration, dt);
				double measuredConc = ampouleSimulator.step(flow, dt);
				refConca[i] = measuredConc;
				accTime = time;
			}
			Evaluator evaluator = new Evaluator(bysimulator, ampouleSimulator, timeArr, conca, refConca);
			double e0 = evaluator.evaluate(diffConst);
			MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(50);
			double[] ans = solver.solve(evaluator, new double[]{diffConst*2}, new double[]{diffConst/10000});
			double res = ans[0];
			double e1 = evaluator.evaluate(res);
			Console.WriteLine("D = " + res);
			Console.WriteLine("err0: " + e0 + "  errFinal: " + e1);

			Console.WriteLine("Tjoho");
		}
	}
}
