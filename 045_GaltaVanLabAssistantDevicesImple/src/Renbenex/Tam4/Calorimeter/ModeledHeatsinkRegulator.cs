/*
 * Keeps a heatsink temperature near a target. It runs a PID regulator on the gap between a warped
 * heatsink setpoint and a heatsink temperature worked out from the bath temperature and a Seebeck
 * voltage. Each Input call filters the samples, feeds any model fits that are running, and picks a
 * trusted model (the full one before the basic one) to estimate the heatsink temperature and
 * voltage offset. Two ModelerHandler instances decide when each fit starts and when it is trusted.
 * Full fitting needs FindParameters mode and only starts while basic fitting runs. Once queried,
 * the full fit continues on a shared low-priority thread pool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Dynamics;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Mode, parameters and Seebeck coefficients come in through the constructor. After that the
	/// object is driven only by repeated Input calls with increasing times, and TargetTemperature
	/// may change between them.
	/// </summary>
	public class ModeledHeatsinkRegulator
	{
		internal const double Defaultk_da = -0.1;
		internal const double Defaultk_dr = 0.7;
		/// <summary>
		/// Time constants; the modelers use their reciprocals as rates, so 46 gives a rate of 1/46
		/// per second.
		/// </summary>
		internal const double DefaultTauHeatsinkToReg = 46;
		internal const double DefaultTauRegToHeatsink = 1870;
		internal const double DefaultTauBathToHeatsink = 6000;
		internal const double DefaultTauHeatsinkToAmpoule = 112;

		/// <summary>
		/// Shared by every instance; it runs the full modeler's background fits at lowest thread
		/// priority.
		/// </summary>
		static readonly SimpleThreadPool s_lowPrioirityThreadPool;
		/// <summary>
		/// Output limits of the regulator while full fitting (0.1) or basic fitting (0.4) runs; the
		/// matching handlers also use them as the band the output must stay in before fitting
		/// starts.
		/// </summary>
		private const double DefaultQuiteLinearInterval = 0.1;
		private const double DefaultFairlyLinearInterval = 0.4;
		/// <summary>
		/// Assumed seconds between samples; it turns a required duration into a required sample
		/// count in ModelerHandler.
		/// </summary>
		private const double ApproxDataInterval = 3;
		/// <summary>
		/// The full modeler clamps its fitted voltage offset to ±this value before the regulation
		/// uses it.
		/// </summary>
		private const double MaxReasonableUHeatsinkOffset = 0.001;
		private const double WeightBErr = 5;

		private Mode m_mode;
		private HeatsinkRegulationDynamicsParameters m_defaultPars;
		private HeatsinkRegulationDynamicsParameters m_hintPars;
		private BasicModeler basicModeler;
		private FullModeler fullModeler;
		private INoiseGenerator regNoiseGen;
		private Modeler activeModeler;
		private AbsTime timeStartLinearDA;
		private int nLinearDAs;
		private double quiteLinearInterval = DefaultQuiteLinearInterval;
		private double fairlyLinearInterval = DefaultFairlyLinearInterval;
		private double m_seebeckHeatsink = -0.025;
		private double m_seebeckAmpouleB = 0.05;

		private double targetTemperature = 25;

		/// <summary>
		/// Smoothed values, read only when a fit begins, so the fit starts from filtered rather
		/// than single-sample values.
		/// </summary>
		private Filter uBFilter = new ZeroDelayRCFilter(30);
		private Filter uHeatsinkFilter = new ZeroDelayRCFilter(30);
		private Filter T_bathFilter = new ZeroDelayRCFilter(30);
		private Filter daHeatsinkFilter = new ZeroDelayRCFilter(30);
		/// <summary>
		/// Basic fitting starts after the regulator output has stayed within ±0.4 for 100 s and at
		/// least 33 samples (100/3 truncated), and is trusted 100 s later.
		/// </summary>
		private ModelerHandler basicModelerHandler = new ModelerHandler(DefaultFairlyLinearInterval,
			DurationAcceptableBeforeBasicModeling, DurationBasicModelingBeforeTrust);
		/// <summary>
		/// Full fitting starts after the output has stayed within ±0.1 for 600 s and at least 200
		/// samples, and is trusted 400 s later.
		/// </summary>
		private ModelerHandler fullModelerHandler = new ModelerHandler(DefaultQuiteLinearInterval,
			DurationLinearBeforeModeling, DurationModelingBeforeTrust);
		private PidRegulator T_regRegulator = new PidRegulator();

		static readonly TimeSpan DurationAcceptableBeforeBasicModeling;
		static readonly TimeSpan DurationBasicModelingBeforeTrust;
		static readonly TimeSpan DurationLinearBeforeModeling;
		static readonly TimeSpan DurationModelingBeforeTrust;
		internal enum Mode
		{
			UseParameters,
			FindParameters,
		}

		/// <summary>
		/// In FindParameters mode both modelers are built from the defaults, and only the full one
		/// receives the hint. In UseParameters mode only the basic modeler exists, built from the
		/// hint if given, else from the defaults. Without a full modeler, full fitting never
		/// starts.
		/// </summary>
		internal ModeledHeatsinkRegulator(Mode mode, HeatsinkRegulationDynamicsParameters defaultPars,
			HeatsinkRegulationDynamicsParameters hintPars, double tauBathToHeatsink,
			double seebeckHeatsink, double seebeckAmpoule)
		{
			this.m_mode = mode;
			this.m_defaultPars = defaultPars;
			this.m_hintPars = hintPars;
			this.m_seebeckHeatsink = seebeckHeatsink;
			this.m_seebeckAmpouleB = seebeckAmpoule;
			if (mode == Mode.FindParameters)
			{
				this.basicModeler = new BasicModeler(this, defaultPars, tauBathToHeatsink);
				// Only the FindParameters basic modeler adds noise to the setpoint lead; in
				// UseParameters mode its amplitude stays 0 and no noise is added.
				this.basicModeler.SetRegNoiseAmplitude(0.3);
				this.fullModeler = new FullModeler(this, defaultPars, hintPars, tauBathToHeatsink);
			}
			else
			{
				HeatsinkRegulationDynamicsParameters pars = hintPars ?? defaultPars;
				this.basicModeler = new BasicModeler(this, pars, tauBathToHeatsink);
			}


			// Full ±1 output span until a fit starts, which narrows it; integral clamping keeps
			// the integral term from winding up against that span.
			T_regRegulator.setOutputSpan(-1, 1);
			T_regRegulator.IntegralClampingEnabled = true;

			double modGain = 0.2;
			double modIntT = 20;
			// Proportional gain 0.2, second coefficient 0.2/20 = 0.01, third 0.
			this.T_regRegulator.setPidPars(modGain, modGain/modIntT, 0);

			double noiseAmp = 1;
			INoiseGenerator fractal = new FractalNoiseGenerator(40, 2000, 1, 123443);
			// Noise source for the setpoint lead; each modeler scales its output by its
			// RegNoiseAmplitude.
			this.regNoiseGen = new ClampedNoiseGenerator(fractal, noiseAmp, true);
		}

		/// <summary>
		/// Creates the shared thread pool and the four durations before any instance field
		/// initializer uses them.
		/// </summary>
		static ModeledHeatsinkRegulator()
		{
			s_lowPrioirityThreadPool = new SimpleThreadPool(10, false);
			DurationAcceptableBeforeBasicModeling = TimeSpan.FromSeconds(100);
			DurationBasicModelingBeforeTrust = TimeSpan.FromSeconds(100);
			DurationLinearBeforeModeling = TimeSpan.FromSeconds(600);
			DurationModelingBeforeTrust = TimeSpan.FromSeconds(400);
			s_lowPrioirityThreadPool.Priority = System.Threading.ThreadPriority.Lowest;
		}

		#region public properties

		public double TargetTemperature
		{
			get { return this.targetTemperature; }
			set { this.targetTemperature = value; }
		}

		/// <summary>
		/// Returns a new instance on each call, built from the Default constants with a voltage
		/// offset of 0.
		/// </summary>
		public static HeatsinkRegulationDynamicsParameters StaticDefaultDynamicsParameters
		{
			get
			{
				return new HeatsinkRegulationDynamicsParameters(Defaultk_da, Defaultk_dr,
					DefaultTauHeatsinkToReg, DefaultTauRegToHeatsink, DefaultTauHeatsinkToAmpoule, 0);
			}
		}
		#endregion // public properties

		/// <summary>
		/// Starts the basic fit from the filtered values, then narrows the regulator output to
		/// ±0.4, which keeps later samples within the band the fit is started in.
		/// </summary>
		private void StartBasicModeling(AbsTime time)
		{

			double uHeatsink = this.uHeatsinkFilter.Get();
			double T_bath = this.T_bathFilter.Get();
			double daHeatsink = this.daHeatsinkFilter.Get();

			this.basicModeler.Begin(time, uHeatsink, T_bath, daHeatsink);
			this.T_regRegulator.setOutputSpan(-this.fairlyLinearInterval, this.fairlyLinearInterval);
			this.basicModelerHandler.StartModeling(time);
		}

		private void DisableFullModeling()
		{
			this.T_regRegulator.setOutputSpan(-1, 1);
			this.fullModelerHandler.StopModeling();
		}

		/// <summary>
		/// Same order as basic fitting but with the ±0.1 span. FullModeler.Begin opens the solver's
		/// first input set, which stays open until the full model is first queried.
		/// </summary>
		private void StartFullModeling(AbsTime time)
		{

			double uHeatsink = this.uHeatsinkFilter.Get();
			double uB = this.uBFilter.Get();
			double T_bath = this.T_bathFilter.Get();
			double daHeatsink = this.daHeatsinkFilter.Get();

			this.fullModeler.Begin(time, uHeatsink, uB, T_bath, daHeatsink);
			this.T_regRegulator.setOutputSpan(-this.quiteLinearInterval, this.quiteLinearInterval);
			this.fullModelerHandler.StartModeling(time);
		}

		/// <summary>
		/// Returns the regulator output for this sample. If any input is NaN it returns 0 at once,
		/// and no filter, fit or regulator state changes.
		/// </summary>
		public double Input(AbsTime time, double uHeatsink, double uB, double T_bath, double daCurrHeatsink)
		{
			if (double.IsNaN(uHeatsink) ||
				double.IsNaN(uB) ||
				double.IsNaN(T_bath) ||
				double.IsNaN(daCurrHeatsink))
				return 0;

			// The fits and filters get the value passed on the previous call, not the current one;
			// the first call uses 0.
			double daHeatsink = this.m_daLastHeatsink;
			this.m_daLastHeatsink = daCurrHeatsink;
			this.uBFilter.filterAbsolute(uB, time.ToDouble());
			this.uHeatsinkFilter.filterAbsolute(uHeatsink, time.ToDouble());
			this.T_bathFilter.filterAbsolute(T_bath, time.ToDouble());
			this.daHeatsinkFilter.filterAbsolute(daHeatsink, time.ToDouble());

			// Basic fitting stops receiving data once the full fit is trusted, though its handler
			// still reports it as modeling.
			if (this.basicModelerHandler.IsModeling && !this.fullModelerHandler.CheckIsTrusted(time))
			{
				this.basicModeler.Input(time, uHeatsink, T_bath, daHeatsink);
			}
			if (this.fullModelerHandler.IsModeling)
			{
				this.fullModeler.Input(time, uHeatsink, uB, T_bath, daHeatsink);
			}
			Modeler modeler = null;
			// The full model wins once trusted. Otherwise the basic model is used if trusted. With
			// neither, the loop regulates straight to the target with no offset correction.
			if (this.fullModeler != null && this.fullModelerHandler.CheckIsTrusted(time))
			{
				modeler = this.fullModeler;
			}
			else if (this.basicModelerHandler.CheckIsTrusted(time))
			{
				modeler = this.basicModeler;
			}
			double uHeatsinkOffset;
			double T_heatsinkReg;
			if (modeler != null)
			{
				uHeatsinkOffset = modeler.EstimateUHeatsinkOffset();

				double regNoiseAmp = modeler.RegNoiseAmplitude;
				double regNoise = 0;
				if (regNoiseAmp != 0)
					regNoise = this.regNoiseGen.Evaluate(time.ToDouble()) * regNoiseAmp;
                double noiseFactor = 1 + regNoise;

				// Warp heatsink target temperature so that heatsink T changes fast enough to
				// keep up with changes in target T. The acceleration of the heatsink temperature by this
				// adjustment cannot simply be predicted by the dynamics of the system, since it depends
				// on the PID regulator, which we do not have in the modeled dynamics. Still,
				// very accurate prediction of T_heatsink is not required, since the Seebeck-based
				// feedback is a further safety.
				//
				// Note that the amplitude of the added noise is a relative amplitude that must be lower
				// than 1, as we use it as a factor which should stay positive.

				double T_heatsink = modeler.EstimateTHeatsink();
				double p_heatsinkReg = modeler.P_heatsinkReg;
				double lead = p_heatsinkReg * noiseFactor;
				// The setpoint is pushed past the target by lead times the remaining gap. Example:
				// target 25, estimated heatsink 24.9, basic lead 10, no noise gives 25 + 10·0.1 =
				// 26.
				T_heatsinkReg = this.targetTemperature + lead*(this.targetTemperature - T_heatsink);

				// The push is limited to ±MaxLead around the target. Basic: maxLead 1, so the 26
				// above stays 26. Full: lead 1 gives 25.1, clamped to 25 + 0.02 = 25.02.
				double maxLead = noiseFactor * modeler.MaxLead;
				T_heatsinkReg = DoubleUtilities.clamp(T_heatsinkReg,
					this.targetTemperature - maxLead,
					this.targetTemperature + maxLead);
			}
			else
			{
				uHeatsinkOffset = 0;
				T_heatsinkReg = this.targetTemperature;
			}

			// ActiveParameters reports the modeler picked on this call, or the defaults if none.
			this.activeModeler = modeler;

			// Measured heatsink temperature from the Seebeck relation. With seebeck -0.025,
			// uHeatsink 0.0025 and offset 0 it is T_bath - 0.1.
			double T_heatsink2 = T_bath + (uHeatsink - uHeatsinkOffset) / this.m_seebeckHeatsink;


			double linError = T_heatsinkReg - T_heatsink2;
			double res = 0;
			// A NaN error skips the regulator, so res stays 0 for this sample.
			if (!double.IsNaN(linError)) res = this.T_regRegulator.inputAbsolute(linError, time.ToDouble());
			if (double.IsNaN(res))
			{
				System.Console.WriteLine("NAN?");
			}

			// The regulator output, not the heatsink input, is what must stay in the band for
			// fitting to start. Basic fitting is considered first; full fitting only once basic
			// fitting is under way.
			if (!this.basicModelerHandler.IsModeling)
			{
				if (basicModelerHandler.ConsiderModeling(time, res))
				{
					StartBasicModeling(time);
				}
			}
			else // Assument that FM is off if BM is on..
			{
				if (!this.fullModelerHandler.IsModeling && this.fullModeler != null)
				{
					if (this.fullModelerHandler.ConsiderModeling(time, res))
					{
						StartFullModeling(time);
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Reads the modeler stored by the last Input call that got past the NaN check.
		/// </summary>
		internal HeatsinkRegulationDynamicsParameters ActiveParameters
		{
			get
			{
				Modeler m = this.activeModeler;
				if (m == null) return m_defaultPars;
				return m.ActiveParameters;
			}
		}

		/// <summary>
		/// Both bounds are excluded, so a value equal to min or max fails.
		/// </summary>
		static bool IsInSpan(double val, double min, double max)
		{
			return val > min && val < max;
		}

		private double m_daLastHeatsink;

		/// <summary>
		/// Per-fit state machine: idle, then counting samples within ±m_daLimit, then modeling,
		/// then trusted once enough time has passed since StartModeling.
		/// </summary>
		class ModelerHandler
		{
			private readonly double m_daLimit;
			private readonly TimeSpan m_durationAcceptableDABeforeModeling;
			private readonly int m_numSamplesAcceptableDABeforeModeling;
			private readonly TimeSpan m_durationModelingBeforeTrust;

			private AbsTime timeStartAcceptableDA;
			private int nAcceptableDAs;
			private AbsTime timeStartModeling;
			private bool isModeling;
			private bool isModelFitTrusted;

			internal ModelerHandler(double daLimit,
				TimeSpan durationAcceptableDABeforeModeling,
				TimeSpan durationModelingBeforeTrust)
			{
				this.m_daLimit = daLimit;
				this.m_durationAcceptableDABeforeModeling = durationAcceptableDABeforeModeling;
				this.m_numSamplesAcceptableDABeforeModeling =
					(int)(m_durationAcceptableDABeforeModeling.TotalSeconds / ApproxDataInterval);
				this.m_durationModelingBeforeTrust = durationModelingBeforeTrust;
			}

			internal bool IsModeling
			{
				get
				{
					return this.isModeling;
				}
			}

			/// <summary>
			/// Returns true once the value has stayed in the band for both the duration and the
			/// sample count. Any value outside the band resets both counters, so the wait starts
			/// over.
			/// </summary>
			public bool ConsiderModeling(AbsTime time, double daHeatsink)
			{
				if (daHeatsink < -m_daLimit || daHeatsink > m_daLimit)
				{
					this.timeStartAcceptableDA = AbsTime.Undefined;
					this.nAcceptableDAs = 0;
				}
				else
				{
					this.nAcceptableDAs++;
					if (!this.timeStartAcceptableDA.Valid)
					{
						this.timeStartAcceptableDA = time;
					}
					if (time - timeStartAcceptableDA >= m_durationAcceptableDABeforeModeling
						&& this.nAcceptableDAs >= m_numSamplesAcceptableDABeforeModeling)
					{
						return true;
					}
				}
				return false;
			}

			public void StartModeling(AbsTime time)
			{
				this.timeStartModeling = time;
				this.isModeling = true;
				this.isModelFitTrusted = false;
			}

			public void StopModeling()
			{
				this.timeStartModeling = AbsTime.Undefined;
				this.nAcceptableDAs = 0;
				this.isModeling = false;
				this.isModelFitTrusted = false;
			}

			/// <summary>
			/// False until StartModeling has set a start time. Trust then switches on once,
			/// printing a message, and stays on until StopModeling.
			/// </summary>
			public bool CheckIsTrusted(AbsTime time)
			{
				if (!this.timeStartModeling.Valid) return false;
				if (!this.isModelFitTrusted
					&& time - this.timeStartModeling >= this.m_durationModelingBeforeTrust)
				{
					this.isModelFitTrusted = true;
					System.Console.WriteLine("Start modeled regulation");
				}
				return this.isModelFitTrusted;
			}
		}

		/// <summary>
		/// Common face of the two fits. Each owns a LinDiffDynamicsSolver and a ParameterWrapper
		/// whose handles map named parameters to positions in the solver's parameter vectors.
		/// </summary>
		private abstract class Modeler
		{
			protected readonly ModeledHeatsinkRegulator m_owner;
			protected ParameterWrapper parameterWrapper;
			protected LinDiffDynamicsSolver solver;

			protected Modeler(ModeledHeatsinkRegulator owner)
			{
				this.m_owner = owner;
				this.parameterWrapper = new ParameterWrapper();
				this.parameterWrapper.DefaultStep = 0.000001;
				this.solver = new LinDiffDynamicsSolver();
				this.solver.InvestigateLinearityEmpirically = true;
			}

			/// <summary>
			/// Relative noise amplitude added to the setpoint lead; 0 means no noise is evaluated.
			/// </summary>
			internal virtual double RegNoiseAmplitude
			{
				get
				{
					return 0;
				}
			}

			/// <summary>
			/// Largest allowed setpoint offset from the target, before the noise factor is applied.
			/// </summary>
			internal abstract double MaxLead
			{
				get;
			}

			internal abstract double P_heatsinkReg
			{
				get;
			}

			internal abstract double EstimateUHeatsinkOffset();

			internal abstract double EstimateTHeatsink();

			internal abstract HeatsinkRegulationDynamicsParameters ActiveParameters
			{
				get;
			}
		}


		/// <summary>
		/// Two-state model with heatsink and regulator temperatures. It fits THeatsink0, k_da and
		/// k_dr while the other rates and the voltage offset are fixed from the given parameters.
		/// The solver starts in the constructor, but Input throws until Begin has stored the
		/// initial values.
		/// </summary>
		private class BasicModeler : Modeler
		{
			private HeatsinkRegulationDynamicsParameters m_dynPars;
			private HandleLinearTerm hdaHeatsinkPeltier;
			private HandleLinearTerm huHeatsinkPeltier;
			private HandleLinearTerm hT_bath;
			private HandleLinearTerm hT_heatsink;
			private HandleLinearTerm hT_reg;
			private HandleParameter hk_da;
			private HandleParameter hk_dr;
			private HandleParameter hk_hr;
			private HandleParameter hk_rh;
			private HandleParameter huHeatsinkOffset;
			private HandleParameter hk_bh;
			private HandleParameter hTHeatsink0;

			private double m_regNoiseAmplitude;
			private double m_T_origin;
			private double m_uHeatsinkInitial;
			private double m_T_bathInitial;
			private double m_daInitial;
			private bool isStarted;

			internal BasicModeler(ModeledHeatsinkRegulator owner, HeatsinkRegulationDynamicsParameters dynPars,
				double tauBathToHeatsink)
				: base(owner)
			{
				this.m_dynPars = dynPars;
				this.hdaHeatsinkPeltier = this.solver.AddInput("daHeatsinkPeltier");
				this.huHeatsinkPeltier = this.solver.AddInput("uHeatsinkPeltier");
				this.hT_bath = this.solver.AddInput("T_bath");
				this.hT_heatsink = this.solver.AddState("T_heatsink",
					new LinearSystemProvider(this.THeatsinkDotProvider),
					new MultiParameterFunction(THeatsink0Provider));
				this.hT_reg = this.solver.AddState("T_reg",
					new LinearSystemProvider(this.TRegDotProvider),
					new MultiParameterFunction(TReg0Provider));

				this.hTHeatsink0 = parameterWrapper.AddParameter("THeatsink0", 0);

				this.hk_da = parameterWrapper.AddParameter("k_da", dynPars.K_da);
				this.hk_hr = parameterWrapper.AddKnownParameter("k_hr", 1 / dynPars.TauHeatsinkToReg);
				this.hk_rh = parameterWrapper.AddKnownParameter("k_rh", 1 / dynPars.TauRegToHeatsink);
				this.huHeatsinkOffset = parameterWrapper.AddKnownParameter("uHeatsinkOffset", dynPars.UHeatsinkOffset);
				this.hk_bh = parameterWrapper.AddKnownParameter("k_bh", 1 / tauBathToHeatsink);

				this.hk_dr = parameterWrapper.AddParameter("k_dr", dynPars.K_dr);

				// Very small steps for the two slow rates, which otherwise barely change the
				// error.
				double irrelevance = 0.00001;
				parameterWrapper.SetStepRelativeGuess(this.hk_rh, irrelevance);
				parameterWrapper.SetStepRelativeGuess(this.hk_bh, irrelevance);

				double[] guess = this.parameterWrapper.GetGuessVector();
				double[] step = this.parameterWrapper.GetStepVector();
				this.solver.HistoryFadeTimeConstant = 200;
				this.solver.Interval = 10;

				this.solver.Begin(guess, step,
					this.ErrProvider, this.CheckIsReasonable);
			}

			internal bool IsStarted
			{
				get { return this.isStarted; }
			}

			/// <summary>
			/// Temperatures in the model are relative to the bath temperature at Begin, so
			/// m_T_bathInitial is always 0 here.
			/// </summary>
			internal void Begin(AbsTime time, double uHeatsinkInitial, double T_bathInitial, double daInitial)
			{
				this.m_T_origin = T_bathInitial;
				this.m_uHeatsinkInitial = uHeatsinkInitial;
				this.m_T_bathInitial = T_bathInitial - this.m_T_origin;
				this.m_daInitial = daInitial;

				this.isStarted = true;
			}

			internal void Input(AbsTime time, double uHeatsink, double T_bath, double daHeatsink)
			{
				if (!this.isStarted)
					throw new InvalidOperationException(
						"Solver must be started before input is allowed");
				this.solver.BeginInput(time);
				this.solver.Input(this.hdaHeatsinkPeltier, daHeatsink);
				this.solver.Input(this.huHeatsinkPeltier, uHeatsink);
				// The bath input is shifted by the same origin as the model states.
				this.solver.Input(this.hT_bath, T_bath - this.m_T_origin);
				this.solver.EndInput();
			}

			internal override double MaxLead
			{
				get
				{
					return 1;
				}
			}

			internal override double P_heatsinkReg
			{
				get
				{
					// Lead of 10 when the parameters are given, 5 while they are being found.
					if (this.m_owner.m_mode == Mode.UseParameters)
					{
						return 10;
					}
					else
					{
						return 5;
					}
				}
			}

			internal override double RegNoiseAmplitude
			{
				get
				{
					return this.m_regNoiseAmplitude;
				}
			}

			internal void SetRegNoiseAmplitude(double amp)
			{
				this.m_regNoiseAmplitude = amp;
			}

			/// <summary>
			/// Offset as currently held by the solver's parameter vector.
			/// </summary>
			internal override double EstimateUHeatsinkOffset()
			{
				double[] currPars = solver.CurrentParameters;
				double res = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, currPars);
				return res;
			}

			/// <summary>
			/// Adds back the bath origin removed from the model's inputs.
			/// </summary>
			internal override double EstimateTHeatsink()
			{
				double res = this.solver.EvaluateTerm(this.hT_heatsink);
				return res + this.m_T_origin;
			}


			private bool CheckIsReasonable(double[] parameters)
			{
				double k_da = this.parameterWrapper.GetParameter(this.hk_da, parameters);
				if (!IsInSpan(k_da, -1, 0))
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Residual: the model's regulator temperature plus k_dr times the input, minus bath
			/// temperature, compared with the temperature difference implied by the heatsink
			/// voltage, plus solver noise. The fit minimizes this in least squares.
			/// </summary>
			private LinearEquation[] ErrProvider(double[] parameters)
			{
				double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, parameters);
				double k_dr = this.parameterWrapper.GetParameter(this.hk_dr, parameters);

				LinearSystem relativeHeatsinkTemperature = this.hT_reg + k_dr*this.hdaHeatsinkPeltier;
				LinearSystem deviationFromBath = relativeHeatsinkTemperature - this.hT_bath;
				LinearSystem predictedDifference = 1/this.m_owner.m_seebeckHeatsink*
					(this.huHeatsinkPeltier - uHeatsinkOffset);
				double noiseAmplitude = 1; // Why not? This is least squares
				LinearSystem res = deviationFromBath - predictedDifference
					+ noiseAmplitude*this.solver.Noise;

				return LinearEquation.WrapSet(res);
			}

			private double THeatsink0Provider(double[] parameters)
			{
				double THeatsink0 = this.parameterWrapper.GetParameter(this.hTHeatsink0, parameters);
				return THeatsink0;
			}

			/// <summary>
			/// dT_heatsink/dt pulls toward the regulator at rate k_rh and toward the bath at rate
			/// k_bh.
			/// </summary>
			private LinearSystem THeatsinkDotProvider(double[] parameters)
			{
				double k_da = this.parameterWrapper.GetParameter(this.hk_da, parameters);
				double k_rh = this.parameterWrapper.GetParameter(this.hk_rh, parameters);
				double k_bh = this.parameterWrapper.GetParameter(this.hk_bh, parameters);

				LinearSystem res = k_rh*(this.hT_reg - this.hT_heatsink) + k_bh*(this.hT_bath - this.hT_heatsink);
				return res;
			}

			/// <summary>
			/// Starts the regulator state where the first heatsink voltage puts the heatsink, less
			/// k_dr times the initial input. Example: u 0.0025, offset 0, seebeck -0.025, k_dr 0.7,
			/// input 0.1 gives -0.1 - 0.07 = -0.17.
			/// </summary>
			private double TReg0Provider(double[] parameters)
			{
				double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, parameters);
				double k_dr = this.parameterWrapper.GetParameter(this.hk_dr, parameters);
				double T_heatsink_0 = (this.m_uHeatsinkInitial - uHeatsinkOffset) / this.m_owner.m_seebeckHeatsink + this.m_T_bathInitial;
				double TReg0 = T_heatsink_0 - k_dr * m_daInitial;
				return TReg0;
			}

			/// <summary>
			/// dT_reg/dt pulls toward the heatsink at rate k_hr and is driven by k_da times the
			/// input.
			/// </summary>
			private LinearSystem TRegDotProvider(double[] parameters)
			{
				double k_da = this.parameterWrapper.GetParameter(this.hk_da, parameters);
				double k_hr = this.parameterWrapper.GetParameter(this.hk_hr, parameters);

				LinearSystem res = k_hr*(this.hT_heatsink - this.hT_reg) + k_da*this.hdaHeatsinkPeltier;
				return res;
			}

			/// <summary>
			/// Converts the current rates back to time constants. The ampoule time constant is the
			/// one passed in, as this model does not fit it.
			/// </summary>
			internal override HeatsinkRegulationDynamicsParameters ActiveParameters
			{
				get
				{
					double[] currPars = this.solver.CurrentParameters;
					double k_da = this.parameterWrapper.GetParameter(this.hk_da, currPars);
					double k_dr = this.parameterWrapper.GetParameter(this.hk_dr, currPars);
					double k_hr = this.parameterWrapper.GetParameter(this.hk_hr, currPars);
					double k_rh = this.parameterWrapper.GetParameter(this.hk_rh, currPars);

					double k_Ha = 1 / m_dynPars.TauHeatsinkToAmpoule;
					double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, currPars);
					return new HeatsinkRegulationDynamicsParameters(k_da, k_dr,
						1 / k_hr, 1 / k_rh,
						1 / k_Ha,
						uHeatsinkOffset);
				}
			}
		}

		/// <summary>
		/// Three-state model that adds an ampoule temperature T_B seen through a second voltage uB,
		/// and fits most rates, offsets and that Seebeck coefficient. Points are added
		/// synchronously in one input set until the first estimate is requested. After that they
		/// are queued for background fits, and the estimates are stepped forward between fits.
		/// </summary>
		private class FullModeler : Modeler
		{
			private class DataPoint
			{
				internal readonly double Time;
				internal readonly double uHeatsink;
				internal readonly double uB;
				internal readonly double T_bath;
				internal readonly double daPeltier;

				internal DataPoint(double time, double uHeatsink, double uB, double T_bath, double daPeltier)
				{
					this.Time = time;
					this.uHeatsink = uHeatsink;
					this.uB = uB;
					this.T_bath = T_bath;
					this.daPeltier = daPeltier;
				}
			}

			/// <summary>
			/// Points waiting for the background worker; access is under lock(this).
			/// </summary>
			private Queue<DataPoint> m_queuedPoints = new Queue<DataPoint>();
			private HeatsinkRegulationDynamicsParameters m_hintPars;
			private HandleLinearTerm huB;
			private HandleLinearTerm hdaHeatsinkPeltier;
			private HandleLinearTerm huHeatsinkPeltier;
			private HandleLinearTerm hT_bath;
			private HandleLinearTerm hT_heatsink;
			private HandleLinearTerm hT_reg;
			private HandleLinearTerm hT_B;
			private HandleParameter hk_da;
			private HandleParameter hk_hr;
			private HandleParameter hk_rh;
			private HandleParameter huHeatsinkOffset;
			private HandleParameter huBOffset;
			private HandleParameter hk_bh;
			private HandleParameter hk_hB;
			private HandleParameter hSeebeckAmpouleB;
			private HandleParameter hk_dr;
			private HandleParameter hTHeatsink0;
			private HandleParameter hTReg0Corr;
			private HandleParameter hTB0Corr;
			private AbsTime timeOrigin;
			private double T_origin;
			private double m_uBInitial;
			private double m_uHeatsinkInitial;
			private double m_T_bathInitial;
			private double m_daInitial;
			private bool isStarted;
			private bool isGrouping;
			private double sumDeltaTime;

			private AbsTime m_timeLastAddedPoint;
			/// <summary>
			/// True while a worker item is queued or running, so at most one drains the queue at a
			/// time.
			/// </summary>
			private bool m_isWorkPending;
			private double m_uClampedHeatsinkOffset;
			private double m_T_heatsinkRel_snapshot;
			private double m_T_regRel_snapshot;

			private HeatsinkRegulationDynamicsParameters m_activeParameters;
			private double m_k_bh;

			// State for iterating between fits
			private double m_timeIter;
			private double m_T_heatsinkRel_iter;
			private double m_T_regRel_iter;

			internal FullModeler(ModeledHeatsinkRegulator owner,
				HeatsinkRegulationDynamicsParameters defaultPars,
				HeatsinkRegulationDynamicsParameters hintPars, double tauBathToHeatsink) : base(owner)
			{
				this.m_hintPars = hintPars;
				this.huB = this.solver.AddInput("uB");
				this.hdaHeatsinkPeltier = this.solver.AddInput("daHeatsinkPeltier");
				this.huHeatsinkPeltier = this.solver.AddInput("uHeatsinkPeltier");
				this.hT_bath = this.solver.AddInput("T_bath");

				this.hT_heatsink = this.solver.AddState("T_heatsink",
					new LinearSystemProvider(this.THeatsinkDotProvider),
					new MultiParameterFunction(THeatsink0Provider));
				this.hT_reg = this.solver.AddState("T_reg",
					new LinearSystemProvider(this.TRegDotProvider),
					new MultiParameterFunction(TReg0Provider));
				this.hT_B = this.solver.AddState("T_B",
					new LinearSystemProvider(this.T_BDotProvider),
					new MultiParameterFunction(T_B0Provider));

				// All four flags are true, so the initial-value corrections exist and k_rh and the
				// ampoule Seebeck coefficient are added with the extra flag.
				bool isTReg0Guided = true;
				bool isTB0Guided = true;
				bool isk_rhGuided = true;
				bool isSeebeckAmpouleBGuided = true;

				this.hTHeatsink0 = this.parameterWrapper.AddParameter("THeatsink0", 0);
				if (isTReg0Guided)
					this.hTReg0Corr = this.parameterWrapper.AddParameter("TReg0", 0);
				if (isTB0Guided)
					this.hTB0Corr = this.parameterWrapper.AddParameter("TB0", 0);

				this.hk_da = this.parameterWrapper.AddParameter("k_da", defaultPars.K_da);
				this.hk_hr = this.parameterWrapper.AddParameter("k_hr", 1 / defaultPars.TauHeatsinkToReg);
				this.hk_rh = this.parameterWrapper.AddParameter("k_rh",
					1 / defaultPars.TauRegToHeatsink, isk_rhGuided);
				this.huHeatsinkOffset = this.parameterWrapper.AddParameter("uHeatsinkOffset", defaultPars.UHeatsinkOffset);
				this.huBOffset = this.parameterWrapper.AddParameter("uBOffset", 0);
				this.hk_bh = this.parameterWrapper.AddKnownParameter("k_bh", 1 / tauBathToHeatsink);
				this.hk_hB = this.parameterWrapper.AddParameter("k_hB",
					1 / defaultPars.TauHeatsinkToAmpoule);
				this.hSeebeckAmpouleB = this.parameterWrapper.AddParameter("seebeckAmpouleB",
					this.m_owner.m_seebeckAmpouleB, isSeebeckAmpouleBGuided);

				this.hk_dr = this.parameterWrapper.AddParameter("k_dr", defaultPars.K_dr);

				double irrelevanceStepFactor = 0.00001;
				parameterWrapper.SetStepRelativeGuess(this.hk_rh, irrelevanceStepFactor);
				parameterWrapper.SetStepRelativeGuess(this.hk_hB, irrelevanceStepFactor);
				parameterWrapper.SetStepRelativeGuess(this.hk_bh, irrelevanceStepFactor);

				// The three initial-value parameters get a fixed step of 1e-6.
				parameterWrapper.SetStep(this.hTHeatsink0, 0.000001);
				parameterWrapper.SetStep(this.hTReg0Corr, 0.000001);
				parameterWrapper.SetStep(this.hTB0Corr, 0.000001);

				this.solver.RecordHistory = true;

				this.solver.AllowJustInTimeEvaluation = false;
				this.solver.AllowCheating = true;
				// Solver interval of 2 to the power 1/4, about 1.19.
				this.solver.Interval = Math.Sqrt(Math.Sqrt(2));
				this.solver.AllowApproximation = false;
			}

			/// <summary>
			/// Stores the initial values, starts the solver from the default guess and opens the
			/// first input set, which EndGrouping closes.
			/// </summary>
			internal void Begin(AbsTime time, double uHeatsinkInitial, double uBInitial, double T_bathInitial,
				double daInitial)
			{
				this.timeOrigin = time;
				this.T_origin = T_bathInitial;
				this.m_uHeatsinkInitial = uHeatsinkInitial;
				this.m_uBInitial = uBInitial;
				this.m_T_bathInitial = T_bathInitial - this.T_origin;
				this.m_daInitial = daInitial;
				this.isStarted = true;

				double[] guess = this.parameterWrapper.GetGuessVector();
				double[] step = this.parameterWrapper.GetStepVector();
				this.solver.Begin(guess, step,
					this.ErrProvider, this.CheckIsReasonable);
				// Hint the solver with known parameters, if any
				if (this.m_hintPars != null)
				{
					// The hint copies the guess and replaces only the six rates, gains and
					// heatsink offset. THeatsink0, the corrections, uBOffset and the ampoule
					// Seebeck coefficient keep their guess values.
					double[] hintPars = (double[])guess.Clone();
					this.parameterWrapper.SetParameter(this.hk_da, this.m_hintPars.K_da, hintPars);
					this.parameterWrapper.SetParameter(this.hk_hr, 1 / this.m_hintPars.TauHeatsinkToReg, hintPars);
					this.parameterWrapper.SetParameter(this.hk_rh, 1 / this.m_hintPars.TauRegToHeatsink, hintPars);
					this.parameterWrapper.SetParameter(this.huHeatsinkOffset, this.m_hintPars.UHeatsinkOffset, hintPars);
					this.parameterWrapper.SetParameter(this.hk_hB, 1 / this.m_hintPars.TauHeatsinkToAmpoule, hintPars);
					this.parameterWrapper.SetParameter(this.hk_dr, this.m_hintPars.K_dr, hintPars);
					this.solver.Hint = hintPars;
				}

				this.solver.BeginInputSet();
				this.isGrouping = true;
			}

			/// <summary>
			/// Feeds one stored point to the solver with the bath value shifted by the origin, and
			/// records its time for FetchState.
			/// </summary>
			private void AddPoint(DataPoint pt)
			{
				AbsTime time = AbsTime.FromDouble(pt.Time);
				this.solver.BeginInput(time);
				this.solver.Input(this.huB, pt.uB);
				this.solver.Input(this.hdaHeatsinkPeltier, pt.daPeltier);
				this.solver.Input(this.huHeatsinkPeltier, pt.uHeatsink);
				this.solver.Input(this.hT_bath, pt.T_bath - this.T_origin);
				this.solver.EndInput();
				this.m_timeLastAddedPoint = time;
				this.sumDeltaTime = pt.Time - this.timeOrigin.ToDouble();
			}

			/// <summary>
			/// Snapshots the fit after an input set ends. It stores the clamped offset, the model
			/// temperatures at the last added point, and the parameters as time constants. It also
			/// restarts the stepped-forward estimates from that snapshot.
			/// </summary>
			private void FetchState()
			{
				double[] currPars = this.solver.CurrentParameters;
				double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, currPars);
				// Example: a fitted offset of 0.003 is used as 0.001.
				this.m_uClampedHeatsinkOffset = DoubleUtilities.clamp(uHeatsinkOffset, -MaxReasonableUHeatsinkOffset,
					MaxReasonableUHeatsinkOffset);

				this.m_T_heatsinkRel_snapshot = this.solver.EvaluateTerm(this.hT_heatsink);
				this.m_T_regRel_snapshot = this.solver.EvaluateTerm(this.hT_reg);

				this.m_T_heatsinkRel_iter = m_T_heatsinkRel_snapshot;
				this.m_T_regRel_iter = m_T_regRel_snapshot;
				this.m_timeIter = this.m_timeLastAddedPoint.ToDouble();

				double k_da = this.parameterWrapper.GetParameter(this.hk_da, currPars);
				double k_dr = this.parameterWrapper.GetParameter(this.hk_dr, currPars);
				double k_hr = this.parameterWrapper.GetParameter(this.hk_hr, currPars);
				double k_rh = this.parameterWrapper.GetParameter(this.hk_rh, currPars);
				double k_hB = this.parameterWrapper.GetParameter(this.hk_hB, currPars);
				double uHeatsinkOffset2 = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, currPars);
				this.m_activeParameters = new HeatsinkRegulationDynamicsParameters(k_da, k_dr,
					1 / k_hr, 1 / k_rh,
					1 / k_hB,
					uHeatsinkOffset2);

				this.m_k_bh = this.parameterWrapper.GetParameter(this.hk_bh, currPars);

			}

			/// <summary>
			/// Example: k_hr 1/46, heatsink 0, regulator 0.1, k_da -0.1, input 0.2 gives dT_reg/dt
			/// ≈ -0.0022 - 0.02 = -0.0222. Over 3 s the regulator state drops to about 0.033.
			/// </summary>
			private void IterateT_heatsink(AbsTime time, double uHeatsink, double uB, double T_bath, double daHeatsink)
			{
				// Explicit Euler step of the heatsink and regulator temperatures since the last iteration.

				double k_da, k_rh, k_bh, k_hr;
				// The lock is also taken by Input, which already holds it; Monitor locks are
				// reentrant, so this does not block.
				lock (this)
				{
					k_da = this.m_activeParameters.K_da;
					k_rh = 1 / this.m_activeParameters.TauRegToHeatsink;
					k_bh = this.m_k_bh;
					k_hr = 1 / this.m_activeParameters.TauHeatsinkToReg;
					double d_T_regRel = k_hr*(m_T_heatsinkRel_iter - m_T_regRel_iter) + k_da*daHeatsink;
					double d_T_heatsinkRel = k_rh*(m_T_regRel_iter - m_T_heatsinkRel_iter) +
						k_bh*(T_bath - this.T_origin - m_T_heatsinkRel_iter);
					double deltaT = time.ToDouble() - m_timeIter;
					this.m_T_regRel_iter += d_T_regRel*deltaT;
					this.m_T_heatsinkRel_iter += d_T_heatsinkRel*deltaT;
					this.m_timeIter = time.ToDouble();
				}
			}

			/// <summary>
			/// Drains the queue into one input set. When it is empty, it ends the set and fetches
			/// state under the lock. If points arrived meanwhile, it opens a new set and continues.
			/// Otherwise it clears the pending flag in the same lock, so the next Input schedules a
			/// new item.
			/// </summary>
			private void threadPool_Work(object state)
			{
				this.solver.BeginInputSet();
				while (true)
				{
					DataPoint dp = null;
					lock (this)
					{
						if (this.m_queuedPoints.Count != 0)
						{
							dp = this.m_queuedPoints.Dequeue();
						}
					}
					if (dp != null)
					{
						AddPoint(dp);
					}
					else
					{
						this.solver.EndInputSet();
						lock (this)
						{
							FetchState();
							if (this.m_queuedPoints.Count == 0)
							{
								this.m_isWorkPending = false;
								break;
							}
							else
							{
								this.solver.BeginInputSet();
							}
						}
					}
				}
			}

			/// <summary>
			/// Throws until Begin has run. While grouping, the point goes straight into the open
			/// set. Otherwise the point is queued, a worker item is started if none is pending, and
			/// the estimate is stepped to this sample.
			/// </summary>
			internal void Input(AbsTime time, double uHeatsink, double uB, double T_bath, double daHeatsink)
			{
				if (!this.isStarted)
					throw new InvalidOperationException(
						"Solver must be started before input is allowed");
				DataPoint dp = new DataPoint(time.ToDouble(), uHeatsink, uB, T_bath, daHeatsink);
				if (this.isGrouping)
				{
					AddPoint(dp);
					return;
				}
				else
				{
					lock (this)
					{
						this.m_queuedPoints.Enqueue(dp);
						if (!this.m_isWorkPending)
						{
							this.m_isWorkPending = true;
							s_lowPrioirityThreadPool.QueueUserWorkItem(new WaitCallback(threadPool_Work));
						}
						IterateT_heatsink(time, uHeatsink, uB, T_bath, daHeatsink);
					}
				}
			}

			/// <summary>
			/// Runs only on the first estimate request: it closes the initial input set, which fits
			/// on the caller's thread, and switches Input to the queued path.
			/// </summary>
			private void EndGrouping()
			{
				if (this.isGrouping)
				{
					this.solver.EndInputSet();
					FetchState();
					this.isGrouping = false;
				}
			}
			internal override double RegNoiseAmplitude
			{
				get
				{
					return 0.8;
				}
			}

			internal override double MaxLead
			{
				get
				{
					return 0.02;
				}
			}

			internal override double P_heatsinkReg
			{
				get { return 1; }
			}

			internal override double EstimateUHeatsinkOffset()
			{
				EndGrouping();
				return this.m_uClampedHeatsinkOffset;
			}

			/// <summary>
			/// The stepped-forward estimate, shifted back by the bath origin.
			/// </summary>
			internal override double EstimateTHeatsink()
			{
				EndGrouping();
				return this.m_T_heatsinkRel_iter + this.T_origin;
			}

			internal override HeatsinkRegulationDynamicsParameters ActiveParameters
			{
				get
				{
					return this.m_activeParameters;
				}
			}

			/// <summary>
			/// Rejects parameter sets with time constants outside (4, 400) s for heatsink to
			/// regulator, (100, 10000) s for regulator to heatsink and (10, 3000) s for heatsink to
			/// ampoule. It also requires k_da in (-10, 0) and the ampoule coefficient in (0.0025,
			/// 0.5). All bounds are excluded.
			/// </summary>
			private bool CheckIsReasonable(double[] parameters)
			{
				double k_da = this.parameterWrapper.GetParameter(this.hk_da, parameters);
				double k_hr = this.parameterWrapper.GetParameter(this.hk_hr, parameters);
				double k_rh = this.parameterWrapper.GetParameter(this.hk_rh, parameters);
				double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, parameters);
				double uBOffset = this.parameterWrapper.GetParameter(this.huBOffset, parameters);
				double k_bh = this.parameterWrapper.GetParameter(this.hk_bh, parameters);
				double k_hB = this.parameterWrapper.GetParameter(this.hk_hB, parameters);
				double seebeckAmpouleB = this.parameterWrapper.GetParameter(this.hSeebeckAmpouleB, parameters);

				if (!IsInSpan(k_da, -10, 0)) return false;
				if (!IsInSpan(k_hr, 1 / 400.0, 1 / 4.0)) return false;
				if (!IsInSpan(k_rh, 1 / 10000.0, 1 / 100.0)) return false;
				if (!IsInSpan(k_hB, 1 / 3000.0, 1 / 10.0)) return false;
				if (!IsInSpan(seebeckAmpouleB, 0.05 * 0.05, 1 / 2.0)) return false;
				return true;
			}

			/// <summary>
			/// Two residuals per sample. One is the heatsink equation as in the basic model. The
			/// other compares the ampoule-to-heatsink model temperature difference with uB minus
			/// its offset over the fitted coefficient, and is weighted 5 times as heavily.
			/// </summary>
			private LinearEquation[] ErrProvider(double[] parameters)
			{
				double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, parameters);
				double uBOffset = this.parameterWrapper.GetParameter(this.huBOffset, parameters);
				double k_dr = this.parameterWrapper.GetParameter(this.hk_dr, parameters);
				double seebeckAmpouleB = this.parameterWrapper.GetParameter(this.hSeebeckAmpouleB, parameters);

				LinearSystem relativeHeatsinkTemperature = this.hT_reg + k_dr*this.hdaHeatsinkPeltier;
				LinearSystem deviationFromBath = relativeHeatsinkTemperature - this.hT_bath;
				LinearSystem predictedDifferenceHeatsink = 1/this.m_owner.m_seebeckHeatsink*
					(this.huHeatsinkPeltier - uHeatsinkOffset);
				LinearSystem fromHeatsinkEqn = deviationFromBath - predictedDifferenceHeatsink;

				LinearSystem deviationFromHeatsink = this.hT_B - this.hT_heatsink;
				LinearSystem predictedDifferenceAmpoule = 1/seebeckAmpouleB*
					(this.huB - uBOffset);
				LinearSystem fromAmpouleEqn = deviationFromHeatsink - predictedDifferenceAmpoule;

				return LinearEquation.WrapSet(fromHeatsinkEqn + this.solver.Noise,
					5*fromAmpouleEqn + this.solver.Noise);
			}

			/// <summary>
			/// The ampoule starts at the heatsink start value plus the difference implied by the
			/// first uB, plus the fitted correction when that parameter exists.
			/// </summary>
			private double T_B0Provider(double[] parameters)
			{
				double THeatsink0 = this.parameterWrapper.GetParameter(this.hTHeatsink0, parameters);
				double uBOffset = this.parameterWrapper.GetParameter(this.huBOffset, parameters);
				double seebeckAmpouleB = this.parameterWrapper.GetParameter(this.hSeebeckAmpouleB, parameters);
				double TB0 = (this.m_uBInitial - uBOffset) / seebeckAmpouleB + THeatsink0;
				if (this.hTB0Corr != null)
				{
					TB0 += this.parameterWrapper.GetParameter(this.hTB0Corr, parameters);
				}
				return TB0;
			}

			/// <summary>
			/// The ampoule temperature only relaxes toward the heatsink at rate k_hB.
			/// </summary>
			private LinearSystem T_BDotProvider(double[] parameters)
			{
				double k_hB = this.parameterWrapper.GetParameter(this.hk_hB, parameters);

				LinearSystem res = k_hB*(this.hT_heatsink - this.hT_B);
				return res;
			}

			private double THeatsink0Provider(double[] parameters)
			{
				double THeatsink0 = this.parameterWrapper.GetParameter(this.hTHeatsink0, parameters);
				return THeatsink0;
			}

			private LinearSystem THeatsinkDotProvider(double[] parameters)
			{
				double k_da = this.parameterWrapper.GetParameter(this.hk_da, parameters);
				double k_rh = this.parameterWrapper.GetParameter(this.hk_rh, parameters);
				double k_bh = this.parameterWrapper.GetParameter(this.hk_bh, parameters);

				LinearSystem res = k_rh*(this.hT_reg - this.hT_heatsink) + k_bh*(this.hT_bath - this.hT_heatsink);
				return res;
			}

			/// <summary>
			/// Same start as the basic model, plus the fitted correction when that parameter
			/// exists.
			/// </summary>
			private double TReg0Provider(double[] parameters)
			{
				double uHeatsinkOffset = this.parameterWrapper.GetParameter(this.huHeatsinkOffset, parameters);
				double k_dr = this.parameterWrapper.GetParameter(this.hk_dr, parameters);
				double T_heatsink_0 = (this.m_uHeatsinkInitial -
					uHeatsinkOffset)/this.m_owner.m_seebeckHeatsink + this.m_T_bathInitial;
				double TReg0 = T_heatsink_0 - k_dr*this.m_daInitial;
				if (this.hTReg0Corr != null)
				{
					TReg0 += this.parameterWrapper.GetParameter(this.hTReg0Corr, parameters);
				}
				return TReg0;
			}

			private LinearSystem TRegDotProvider(double[] parameters)
			{
				double k_da = this.parameterWrapper.GetParameter(this.hk_da, parameters);
				double k_hr = this.parameterWrapper.GetParameter(this.hk_hr, parameters);

				LinearSystem res = k_hr*(this.hT_heatsink - this.hT_reg) + k_da*this.hdaHeatsinkPeltier;
				return res;
			}
		}
	}
}
