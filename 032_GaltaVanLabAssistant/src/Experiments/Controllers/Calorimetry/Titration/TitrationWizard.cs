/*
 * Runs a calorimetric titration as a wizard built on the calorimetric experiment wizard. The user
 * picks calorimeters and a pump, enters one volume and one duration per injection, and chooses an
 * interval and measurement type. The run then waits on the baselines, may initialize a feedback
 * regulator, and dispenses each injection on its own pass through PAGE_TITRATION. For the modeled
 * measurement types it then calibrates heater parameters and runs a background fit. OnPageReached
 * starts the work for each page, OnTimer advances timed pages, and GetNextPage decides where the
 * flow goes next from counters and flags that these methods share.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Util;
using GaltaVan.DataSets;
using GaltaVan.Util;

#endregion

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{	
	public class TitrationWizard : CalorimetricExperimentWizard
	{
        #region Named-experiment properties

		/// <summary>
		/// Lower bound for the filter time constant in PickFilterTimeConstant. It is also returned
		/// as is when the injection leaves no time in the interval.
		/// </summary>
		private const double MinFilterTimeConstant = 20.0;
		
		#region Parameter calibation

		/// <summary>
		/// Seconds the parameter-calibration page waits after its heater pulse before it advances.
		/// When a modeled type is chosen, the final baseline also gets this length.
		/// </summary>
		private const double DurationParameterCalibration = 600.0; // Required duration
		
        #endregion

        #endregion

        #region Device groups

        /// <summary>
        /// Name of the device group registered in the constructor for the pump selected on
        /// PAGE_PUMP_DEVICE.
        /// </summary>
        public const string PumpGroup = "pump";
        #endregion

        #region Custom pages

		/// <summary>
		/// Ids of the pages this wizard adds. They lie in the range 105 to 117 and are not in page
		/// order: the order comes from GetNextPage alone.
		/// </summary>
		public const int PAGE_WELCOME = 105;
		public const int PAGE_PUMP_DEVICE = 106;
		public const int PAGE_ENTER_SAMPLE_INFO = 108;
	    public const int PAGE_INITIALIZING_REGULATOR = 117;
	    public const int PAGE_TITRATIONS = 109;
		public const int PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE = 110;
		public const int PAGE_TITRATION = 113;
		public const int PAGE_BASELINE = 114;
		public const int PAGE_CALIBRATING_PARAMETERS = 115;
		public const int PAGE_OPTIMIZING_FIT = 116;

		/// <summary>
		/// The pages of the base wizards that the titration passes through, by the step that each
		/// is to the titration: calorimeter selection, the about-to-start page (leaving it
		/// transfers the experiment), the signal calibration, the initial baseline wait and
		/// baseline (the start of the injections), the final baseline wait and baseline, and done.
		/// </summary>
		public const int PAGE_CHOOSE_CALORIMETER = PAGE_CALORIMETER_DEVICE;
		/// <summary>
		/// Leaving this page forward calls TransferExperiment in OnLeavingPage and does not go
		/// through the base handler.
		/// </summary>
		public const int PAGE_POSITION_CALORIMETER = PAGE_ABOUT_TO_START;
		public const int PAGE_CALIBRATION = PAGE_SIGNAL_CALIBRATION;
		public const int PAGE_WELCOME_SEALING = PAGE_INITIAL_BASELINE_WAIT;
		public const int PAGE_WELCOME_TITRATING = PAGE_INITIAL_BASELINE;
		public const int PAGE_WELCOME_FINISHING = PAGE_FINAL_BASELINE_WAIT;
		public const int PAGE_FINISHING = PAGE_FINAL_BASELINE;
		public const int PAGE_SIGN_OFF = PAGE_DONE;

		/// <summary>
		/// The same pages as the stages that the mini viewer shows: the pages that wait for the
		/// user's input, the start, the baseline waits and baselines and the injections.
		/// </summary>
		public const int STATE_WAITING_FOR_USER_INPUT = PAGE_WELCOME;
		/// <summary>
		/// These STATE_ values are the page ids themselves, so comparing one with CurrentPage tells
		/// which stage is running.
		/// </summary>
		public const int STATE_WAITING_FOR_CONT_BUFF_BL_READY = PAGE_PUMP_DEVICE;
		public const int STATE_WAITING_FOR_BASELINE_READY = PAGE_ENTER_SAMPLE_INFO;
		public const int STATE_WAITING_FOR_TITRATION_READY = PAGE_TITRATIONS;
		public const int STATE_WAITING_FOR_UPDATE = PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE;
		public const int STATE_ABOUT_TO_START = PAGE_POSITION_CALORIMETER;
		public const int STATE_INITIAL_MEASURE_WAIT = PAGE_WELCOME_SEALING;
		public const int STATE_INITIAL_BASELINE = PAGE_WELCOME_TITRATING;
		public const int STATE_TITRATION = PAGE_TITRATION;
		public const int STATE_FINAL_MEASURE_WAIT = PAGE_WELCOME_FINISHING;
		public const int STATE_FINAL_BASELINE = PAGE_FINISHING;
        
		/// <summary>
		/// Bounds of the custom page ids. PAGE_INITIALIZING_REGULATOR (117) is the highest and
		/// PAGE_WELCOME (105) the lowest.
		/// </summary>
		protected const int PAGE_FIRST                              = PAGE_WELCOME;
		protected const int PAGE_LAST                               = PAGE_INITIALIZING_REGULATOR;
		#endregion

		#region Interval types

		/// <summary>
		/// Values stored under the "titrationIntervals" setting. Only FIXED is tested anywhere, so
		/// any other value is handled as not fixed: no timed advance and no time-left display.
		/// </summary>
		public const int TITR_INTERVAL_FIXED                        = 0;
		public const int TITR_INTERVAL_OPTIMIZED                    = 1;

		#endregion
		
		#region Default values

		/// <summary>
		/// Both the fixed titration interval and the default length of the initial and final
		/// baselines, in seconds.
		/// </summary>
		protected const int DEFAULT_FIXED_INTERVAL = 300; // s
		protected const int DEFAULT_MAX_INTERVAL = 600; // s
		/// <summary>
		/// Also the result of PickFilterTimeConstant when the interval is not fixed, and the scale
		/// factor inside its square-root formula.
		/// </summary>
		protected const int DEFAULT_MIN_BASELINE_DURATION = 60; // s
		
        #endregion

        #region Experiment resume options

        private const int MINIVIEWER_PLOT_RANGE = 600;//s
		
		/// <summary>
		/// Option ids that DoResume compares by string to choose the first page after a resume.
		/// </summary>
		private const string idOptObtainFinalBaseline = "resumeOptionObtainFinalBaseline";
		private const string idOptDone = "resumeOptionDone";
		
		#endregion

        #region Experiment-specific data

        /// <summary>
        /// Injection table kept in the wizard settings under "titrations", with one row per
        /// injection and the columns "volume" and "duration". Its row count is the number of
        /// injections the run makes.
        /// </summary>
        private TableValue titrations;
        /// <summary>
        /// Counts entries into PAGE_TITRATION. It is incremented before the row is read, so during
        /// injection n it equals n and indexes row n - 1.
        /// </summary>
        private int nTitrationsPerformed;

        /// <summary>
        /// Two grid views over the same injection table. The full one shows volume and duration.
        /// The short one shows volume only and gives new rows a default duration of 10.
        /// </summary>
        private TitrTableMatrix titrExpMatrixFull;
        private GridMatrixServer titrExpMatrixServerFull;
        private TitrTableMatrix titrExpMatrix;
        private GridMatrixServer titrExpMatrixServer;

        /// <summary>
        /// Fill used by TitrTableMatrix for rows whose injection has already been done.
        /// </summary>
        private Brush readOnlyBrush = new SolidBrush(SystemColors.Info);

        #endregion

        #region Experiment resume options

        /// <summary>
        /// Resume choices. optObtainFinalBaseline leads to the final baseline wait; optDone is
        /// offered only once the pending state is Ended and leads to sign-off.
        /// </summary>
        readonly static ExperimentResumeOption optObtainFinalBaseline = new ExperimentResumeOption(LabAssistantResources.GetDefaultString("tw_obtainFinalBaseline"), true, idOptObtainFinalBaseline);
        readonly static ExperimentResumeOption optDone = new ExperimentResumeOption("Finish experiment", true, idOptDone);

        #endregion

        #region Matrix classes

        /// <summary>
        /// Grid matrix that marks the injection rows already performed as read-only. It asks its
        /// owner for TitrationsPerformed each time it formats or edits a cell, so NotifyModified
        /// must be called after the count changes.
        /// </summary>
        private class TitrTableMatrix : GaltaVan.LabAssistant.UI.TableMatrix
        {
            /// <summary>
            /// The wizard whose performed count and brush this matrix reads.
            /// </summary>
            private TitrationWizard owner;

            internal TitrTableMatrix(TitrationWizard owner)
            {
                this.owner = owner;
                // Passes false to the base matrix's DoExclusives setting before any columns are
                // added.
                DoExclusives = false;
            }

            /// <summary>
            /// Finds the first grid row not yet performed in column x. For each performed injection
            /// it steps one row forward, and then keeps stepping past any rows the base matrix
            /// reports as intermediate. With two performed injections and no intermediate rows, the
            /// result is 2. It returns -1 when the walk runs past the grid height.
            /// </summary>
            private int getTitrIndex(int x)
            {
                int arrIndex = 0;
                SizeI gridSize = getSize();

                // Find number of rows actually performed.
                for (int i = 0; i < owner.TitrationsPerformed; i++)
                {
                    // The pre-increment moves at least one row per injection. The loop goes on
                    // only while the row just passed is intermediate and the index is still within
                    // the height.
                    while (++arrIndex <= gridSize.Height && isIntermediate(x, arrIndex - 1))
                        ;
                }

                if (arrIndex <= gridSize.Height)
                {
                    return arrIndex;
                }
                else
                {
                    return -1;
                }
            }

            /// <summary>
            /// Starts from the base format. Rows above the first open row are given the read-only
            /// fill and intermediate borders on all four sides (indexes 0 to 3). The first open row
            /// itself only gets border 1 changed, which sets the edge between done and pending rows
            /// apart. A null base format, or a result of -1, is returned unchanged.
            /// </summary>
            public override GaltaVan.UI.ICellFormat cellFormatAt(int x, int y)
            {
                GaltaVan.UI.ICellFormat baseFormat = base.cellFormatAt(x, y);
                if (baseFormat != null)
                {
                    int titrIndex = getTitrIndex(x);
                    if (titrIndex >= 0)
                    {
                        if (y < titrIndex)
                        {
                            GaltaVan.UI.SimpleCellFormat cellFormat = new GaltaVan.UI.SimpleCellFormat(baseFormat);
                            cellFormat.pattern = owner.readOnlyBrush;
                            for (int i = 0; i <= 3; i++)
                                cellFormat.borders[i] = getPropertiesProvider().IntermediateCellBrdr;
                            return cellFormat;
                        }
                        else if (y == titrIndex)
                        {
                            GaltaVan.UI.SimpleCellFormat cellFormat = new GaltaVan.UI.SimpleCellFormat(baseFormat);
                            cellFormat.borders[1] = getPropertiesProvider().IntermediateCellBrdr;
                            return cellFormat;
                        }
                    }
                }

                return baseFormat;
            }

            /// <summary>
            /// Returns no editor for performed rows. When getTitrIndex gives -1, no y is below it,
            /// so every row stays editable.
            /// </summary>
            public override GaltaVan.UI.IGridCell startEdit(int x, int y)
            {
                if (y < getTitrIndex(x))
                {
                    return null;
                }
                return base.startEdit(x, y);
            }

            /// <summary>
            /// Raises the format-changed notification so grids redraw the read-only shading after
            /// an injection.
            /// </summary>
            internal void NotifyModified()
            {
                NotifyFormatChanged();
            }
        }

        /// <summary>
        /// Fixed ids for the two page conditions registered in the static constructor; sequences
        /// refer to the conditions by these ids.
        /// </summary>
        private static class TitrationPageConditionIds
        {
            internal readonly static SequenceItemId TitrationStarted = new SequenceItemId("{F8D62952-B510-4e19-AE21-E51F411C371B}");
            internal readonly static SequenceItemId TitrationEnded = new SequenceItemId("{A1329665-C85D-4421-A187-6740B2D248CE}");
        }


        #endregion

        #region Constructor

        /// <summary>
        /// Registers, once per type, two conditions that run sequences can wait on: entering
        /// PAGE_TITRATION counts as "titration started" and leaving it as "titration ended".
        /// </summary>
        static TitrationWizard()
        {
			WizardPageConditionFactory.RegisterPageCondition(
				new PageConditionInfo(
					typeof(TitrationWizard),
					new SequenceItemDescription("Titration started", "Waits until a titration has started.", TitrationPageConditionIds.TitrationStarted),
					PageConditionKind.Enter, new int[] { PAGE_TITRATION }, "titration", true));
			WizardPageConditionFactory.RegisterPageCondition(
				new PageConditionInfo(
					typeof(TitrationWizard),
					new SequenceItemDescription("Titration ended", "Waits until a titration has ended.", TitrationPageConditionIds.TitrationEnded),
					PageConditionKind.Leave, new int[] { PAGE_TITRATION }, "titration", true));
        }

        /// <summary>
        /// Enables the initial and final baselines, several calorimeters, and the thermostat read
        /// lock in the base wizard.
        /// </summary>
        public TitrationWizard()
			: base(CalorimetricWizardFeatures.InitialBaseline | CalorimetricWizardFeatures.FinalBaseline |
                   CalorimetricWizardFeatures.MultiChannel | CalorimetricWizardFeatures.ReadLockThermostat)
		{
            // Limits calorimeter selection to devices with the titration capability.
            setCalorimeterCapabilities(new DeviceCapabilityId[] { CalorimeterCapabilityIds.Titration });

			// Adds the pump selection to PAGE_PUMP_DEVICE under PumpGroup, with a read-write lock.
			// getPumpAccessor later finds the pump by this page id.
			InternalAddDeviceInterfaceGroup(new DeviceInterfaceGroup(PAGE_PUMP_DEVICE, PumpGroup, "accessory.pump",
                    null, null, null, null, false, DeviceInterfaceLockType.ReadWrite, false, 1));
		}

        #endregion

        #region ExperimentResumeOption[] restartOptions

        /// <summary>
        /// Options offered on resume unless the experiment had already ended; see GetResumeOptions.
        /// </summary>
        protected ExperimentResumeOption[] restartOptions = new ExperimentResumeOption[] { optObtainFinalBaseline };

        #endregion

        #region DeviceInterfaceDataAccessor getPumpAccessor()
		
		/// <summary>
		/// Accessor of the pump chosen on PAGE_PUMP_DEVICE. OnPageReached casts its interface to
		/// IDispenseInterface for each injection.
		/// </summary>
		public IDeviceInterfaceDataAccessor getPumpAccessor()
		{
			return getAccessor(PAGE_PUMP_DEVICE);
		}
		
		#endregion
		
        #region SampleInfoCollection

        /// <summary>
        /// No single sample collection. InitExperimentInfo adds an ampoule sample and a syringe
        /// sample instead.
        /// </summary>
        protected override InfoCollection SampleInfoCollection
		{
			get {
				return null;
			}
		}
		
		#endregion
		
		#region void InitExperimentInfo(ExperimentInfo experimentInfo)

		/// <summary>
		/// After the base setup, adds the two samples and sets the totals to zero. OnPageReached
		/// updates these totals with each injection.
		/// </summary>
		protected internal override void InitExperimentInfo (ExperimentInfo experimentInfo)
		{
			base.InitExperimentInfo(experimentInfo);

			experimentInfo.AddSample("ampoule", LabAssistantResources.GetDefaultString("ampouleSolution"), 
					                 typeof(SolutionInfoCollection));
			experimentInfo.AddSample("syringe", LabAssistantResources.GetDefaultString("syringeSolution"),
					                 typeof(SyringeSolutionInfoCollection));

			experimentInfo.ExperimentInfoDataSet.setFloat("totalInjectionVolume", LabAssistantResources.GetDefaultString("totalInjectionVolume"), 0.0);
			experimentInfo.ExperimentInfoDataSet.setInteger("numInjections", LabAssistantResources.GetDefaultString("numInjections"), 0);
		}
		
		#endregion
		
		#region DoubleEx DefaultBaselineDuration { get; }
		/// <summary>
		/// Default duration of the initial baseline.
		/// </summary>
		protected override DoubleEx DefaultBaselineDuration
		{
			// 300 s, the same value as the default fixed interval.
			get { return new DoubleEx(DEFAULT_FIXED_INTERVAL); }
		}
		#endregion
		
		#region DoubleEx DefaultFinalBaselineDuration { get; }
		/// <summary>
		/// Default duration of the final baseline.
		/// </summary>
		protected override DoubleEx DefaultFinalBaselineDuration
		{
			get { return new DoubleEx(DEFAULT_FIXED_INTERVAL); }
		}
		#endregion

        #region Measurement type properties

        /// <summary>
        /// Reads the stored "measurementType" integer as the extended enum, so modeled values can
        /// be told apart. Gives null when the setting holds no valid value.
        /// </summary>
        private MeasurementTypeExt? ModeledMeasurementType
        {
            get
            {
                DataSet wizardSettings = WizardSettings;
                IntEx val = wizardSettings.GetIntEx("measurementType");
                if (!val.Valid)
                {
                    return null;
                }
                return (MeasurementTypeExt)val.Value;
            }
        }

        /// <summary>
        /// True for ModeledCorrection and ModeledFeedback. This choice decides the signal table
        /// layout, the signal processors, the final baseline length and the calibration and fit
        /// pages.
        /// </summary>
        private bool IsMeasurementTypeModeled
        {
            get
            {
                MeasurementTypeExt? measurementTypeNull = ModeledMeasurementType;
                if (measurementTypeNull != null)
                {
                    MeasurementTypeExt measurementType = measurementTypeNull.Value;
                    if (measurementType == MeasurementTypeExt.ModeledCorrection ||
                        measurementType == MeasurementTypeExt.ModeledFeedback)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

		/// <summary>
		/// Treats HeatFlow and ModeledFeedback as feedback as well as ControlledFeedback. These
		/// are the types for which GetFeedbackControl hands out a controller.
		/// </summary>
		private bool IsMeasurementTypeFeedback
		{
			get
			{
				DataSet wizardSettings = WizardSettings;
				IntEx val = wizardSettings.GetIntEx("measurementType");
				if (!val.Valid)
				{
					return false;
				}
				if (val.Value == (int) MeasurementType.HeatFlow ||
				    val.Value == (int) MeasurementTypeExt.ModeledFeedback ||
				    val.Value == (int) MeasurementType.ControlledFeedback)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// True for ControlledFeedback and ModeledFeedback. These types insert
		/// PAGE_INITIALIZING_REGULATOR after the initial baseline wait and get a 900 s initial
		/// baseline in OnLeavingPage.
		/// </summary>
		private bool NeedToInitializeRegulator
		{
			get
			{
				DataSet wizardSettings = WizardSettings;
				IntEx val = wizardSettings.GetIntEx("measurementType");
				if (!val.Valid)
				{
					return false;
				}

				if (val.Value == (int)MeasurementType.ControlledFeedback ||
					 val.Value == (int)MeasurementTypeExt.ModeledFeedback)
				{
					return true;
				}

				return false;
			}
		}
		
		/// <summary>
		/// Used by UpdateSignalProcessor to decide whether the heater is part of the model.
		/// </summary>
		private bool IsMeasurementTypeModeledCorrection
		{
			get
			{
                MeasurementTypeExt? measurementTypeNull = ModeledMeasurementType;
                if (measurementTypeNull != null)
				{
                    if (measurementTypeNull.Value == MeasurementTypeExt.ModeledCorrection)
					{
						return true;
					}
				}

				return false;
			}
		}
		
		private bool IsMeasurementTypeModeledFeedback
		{
			get
			{
                MeasurementTypeExt? measurementTypeNull = ModeledMeasurementType;
                if (measurementTypeNull != null)
				{
                    if (measurementTypeNull.Value == MeasurementTypeExt.ModeledFeedback)
					{
						return true;
					}
				}

				return false;
			}
		}

	    #endregion
		
		#region bool ShouldInitSignalTable

		/// <summary>
		/// Always asks the base class to set up the signal table; InitSignalTable then adds the
		/// titration-specific plots.
		/// </summary>
		protected override bool ShouldInitSignalTable
		{
			get {
				return true;
			}
		}
		#endregion
		
		#region void AddSignalPlot(TableValue table, string key, string localizedName, bool defaultPlot)

		/// <summary>
		/// Registers a line-scatter plot of column key against "time" in the table, under the
		/// calorimeter signals group.
		/// </summary>
		static void AddSignalPlot(TableValue table, string key, string localizedName, bool defaultPlot)
		{
			PredefinedValuePlot.addLineScatter(table, key, localizedName, "time", key, defaultPlot, CalSignalsName);
		}
		#endregion

		#region void AddSignalPlot(TableValue table, string key, bool defaultPlot)

		/// <summary>
		/// Same as above, but takes the plot label from the table's localized name for the column.
		/// </summary>
		static void AddSignalPlot(TableValue table, string key, bool defaultPlot)
		{
			string name = table.getLocalizedName(key);
			AddSignalPlot(table, key, name, defaultPlot);
		}
		#endregion

		#region bool HasRawSignal

		/// <summary>
		/// True only when every selected calorimeter lists a "rawSignal" history. An exception from
		/// any calorimeter gives false, and no calorimeters at all give true.
		/// </summary>
		private bool HasRawSignal
		{
			get
			{
				try
				{
					return IsTrueForAllCalorimeters(
						delegate(DeviceInterface calInterface)
						       	{
						       		foreach (string history in calInterface.getHistories())
						       		{
						       			if (history == "rawSignal")
						       			{
						       				return true;
						       			}
						       		}
						       		return false;
						       	}
	                );
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		#endregion
		
		#region TableValue CreateSignalTable(IDeviceInterfaceDataAccessor accessor)

		/// <summary>
		/// For modeled types the signal table comes from the raw signal merged with the "heater"
		/// history, and not from the base layout. includeHeaterSignal is always true, so two
		/// extractions are built and the merged branch is the one taken; the single-history branch
		/// is only for a list of one.
		/// </summary>
		protected override TableValue CreateDefaultSignalTable(IDeviceInterfaceDataAccessor accessor)
		{
			if (IsMeasurementTypeModeled)
			{
				bool includeHeaterSignal = true;
				
				List<ColumnExtractionSpecifier> extractions = new List<ColumnExtractionSpecifier>();
				extractions.Add(new ColumnExtractionSpecifier("rawSignal"));

				if (includeHeaterSignal)
				{
					extractions.Add(new ColumnExtractionSpecifier("heater", "heater"));
				}

				TableValue tab;
				if (extractions.Count > 1)
				{
					tab = (TableValue)accessor.AddExtractedMergedHistory("signal", LabAssistantResources.GetDefaultString("signal"), extractions.ToArray(), null, false, false);
				}
				else
				{
					tab = (TableValue)accessor.AddExtractedHistory("signal", LabAssistantResources.GetDefaultString("signal"),
                        extractions[0], null, AbsTime.Undefined, false, false, false);
				}

				return tab;
			}
			else
			{
				return base.CreateDefaultSignalTable(accessor);
			}
		}

		#endregion
		
		#region double? GetGreatestInjectionDuration()

		/// <summary>
		/// Largest value in the "duration" column, read under a non-recursive read lock. Gives null
		/// when the table has no rows.
		/// </summary>
		private double? GetGreatestInjectionDuration()
		{
			IDoubleVector durations;
			using (Titrations.lockNonRecursive(LockType.READ))
			{
				durations = Titrations.getDoubleColumn("duration");
				double? greatestDuration = null;
				for (int i = 0; i < durations.Count; i++)
				{
					double duration = durations[i];
					if (greatestDuration == null || duration > greatestDuration.Value)
					{
						greatestDuration = duration;
					}
				}

				return greatestDuration;
			}
		}
		#endregion
		
		#region double? GetTitrationInterval()

		/// <summary>
		/// Interval in seconds when intervals are fixed. Gives null for other interval types or
		/// when "fixedInterval" has no value.
		/// </summary>
		private double? GetTitrationInterval()
		{
			if (WizardSettings.getInteger("titrationIntervals").intValue() == TITR_INTERVAL_FIXED)
			{
				return WizardSettings.GetFloat("fixedInterval").ToNullable();
			}
			else
			{
				return null;
			}
		}
		#endregion
		
		#region double PickFilterTimeConstant()

		/// <summary>
		/// Picks the smaller of half the free time and sqrt(60 × free time), with a lower bound of
		/// 20. Free time is the interval minus the longest injection. Example: interval 300 and
		/// longest injection 10 leave 290, so the candidates are 145 and about 131.9, and the
		/// result is 131.9. A free time of 30 gives 15 and 42.4, which is raised to 20.
		/// </summary>
		private double PickFilterTimeConstant()
		{
			// We don't know if the response time of the calorimeter depends on the injection duration or not,
			// so we make the filter time constant dependent on the injection duration.
			
			
			double? injectionDurationNullable = GetGreatestInjectionDuration();
			double injectionDuration;
			if (injectionDurationNullable != null)
			{
				injectionDuration = injectionDurationNullable.Value;
			}
			else
			{
				injectionDuration = 0.0;
			}
			
			double? titrationIntervalNullable = GetTitrationInterval();
			if (titrationIntervalNullable == null)
			{
				// Without a fixed interval there is no free time to measure, so 60 s is used.
				return DEFAULT_MIN_BASELINE_DURATION;
			}
			double titrationInterval = titrationIntervalNullable.Value;

			double timeAvailable = titrationInterval - injectionDuration;
			if (timeAvailable <= 0)
			{
				return MinFilterTimeConstant;
			}
			
			double tc1FromTimeAvailable = timeAvailable / 2;
			// The square-root branch equals half the free time at 240 s (120 both ways). Above
			// that it is the smaller one, so long intervals grow the constant more slowly.
			const double magic = DEFAULT_MIN_BASELINE_DURATION;
			double tc2FromInjectionDuration = magic * System.Math.Sqrt(timeAvailable/magic);

			double timeConstant1 = System.Math.Min(tc1FromTimeAvailable, tc2FromInjectionDuration);
			double timeConstant2 = timeConstant1;

			if (timeConstant2 < MinFilterTimeConstant)
			{
				timeConstant2 = MinFilterTimeConstant;
			}

			return timeConstant2;
		}

		#endregion
		
		#region void UpdateSignalProcessor(DeviceInterface calInterface)

		/// <summary>
		/// One signal processor manager per calorimeter interface, keyed by reference. Entries are
		/// created on the first update and reused afterwards. GetNextPage only offers parameter
		/// calibration when at least one entry exists.
		/// </summary>
		private ReferenceDictionary<DeviceInterface, SignalProcessorManager> m_signalProcessorManagers = new ReferenceDictionary<DeviceInterface, SignalProcessorManager>();
		
		/// <summary>
		/// Creates or refreshes the modeled-signal processor for one calorimeter and feeds it the
		/// pump's injection column, the heater settings, the filter constant and the smear width.
		/// It does nothing for non-modeled types. It is called from InitSignalTable and from
		/// OnExperimentInitialised, so it must tolerate being called again for the same interface.
		/// </summary>
		private void UpdateSignalProcessor(DeviceInterface calInterface, TableValue signalTable)
		{
			if (!IsMeasurementTypeModeled)
			{
				return;
			}
			
			VectorValue injectionColumn = null;
			IDeviceInterfaceDataAccessor pumpAccessor = getPumpAccessor();
			if (pumpAccessor != null)
			{
				string[] names = pumpAccessor.getInterface().getInterestingHistories();
				// A pump exposing exactly one interesting history uses that one; otherwise the
				// history named "injections" is looked up. The column stays null when there is no
				// pump or no such history.
				string historyName = names.Length == 1 ? names[0] : "injections";
				ExtractedHistory historyExtractor = pumpAccessor.GetExtractedHistory(historyName);
				if (historyExtractor != null)
				{
					injectionColumn = (VectorValue)historyExtractor.HistoryValue;
				}
			}
			
			
			SignalProcessorManager createdProcessor;
			if (!m_signalProcessorManagers.ContainsKey(calInterface))
			{
				createdProcessor = new SignalProcessorManager(signalTable, injectionColumn);
				m_signalProcessorManagers.Add(calInterface, createdProcessor);
			}
			else
			{
				createdProcessor = m_signalProcessorManagers[calInterface];
				// An existing processor keeps its signal table; only the injection vector is
				// replaced.
				createdProcessor.InjectionVector = injectionColumn;
			}

			// If heater is modeled, then include the heater factor (unknown, calibrated later)
			bool modelHeater = IsMeasurementTypeModeledFeedback;
			// With ModeledFeedback the heater is modeled and its offset fitted. With
			// ModeledCorrection both are off until the calibration page turns ModelHeater on.
			createdProcessor.ModelHeater = modelHeater;
			createdProcessor.FitHeaterOffset = modelHeater;
			
			PickFilterTimeConstant();
			createdProcessor.FilterTimeConstant = PickFilterTimeConstant();
			
			double? injectionDurationToPreserve = GetGreatestInjectionDuration();
			// Smear width follows the longest injection, or 10 when the table is empty.
			double smearWidthToPreserve = injectionDurationToPreserve != null ? injectionDurationToPreserve.Value : 10;
			createdProcessor.SmearWidth = smearWidthToPreserve;
		}
		#endregion
		
		#region void InitSignalTable(ExperimentInfo expInfo, DeviceInterface calInterface, TableValue signalTable)

		/// <summary>
		/// The processor is updated first so that its columns exist when the base class and the
		/// plots below refer to them. For modeled types the base "heatFlow" plot is replaced: heat
		/// production is the default plot, and raw heat flow, heater output and simulated heat flow
		/// are extra plots.
		/// </summary>
		protected override void InitSignalTable(ExperimentInfo expInfo, DeviceInterface calInterface, TableValue signalTable)
		{
			UpdateSignalProcessor(calInterface, signalTable);
			base.InitSignalTable(expInfo, calInterface, signalTable);

			if (IsMeasurementTypeModeled)
			{
				PredefinedValuePlot.RemovePlot(signalTable, "heatFlow");
				AddSignalPlot(signalTable, SignalProcessorManager.KeyColumnHeatProduction, true);

				AddSignalPlot(signalTable, SignalProcessorManager.KeyColumnRawHeatflow, "Raw heat flow", false);
				AddSignalPlot(signalTable, SignalProcessorManager.KeyColumnHeater, "Heater output", false);
				AddSignalPlot(signalTable, SignalProcessorManager.KeyColumnSimulatedHeatFlow, false);
			}
		}
		#endregion
		
		#region SignalProcessorManager GetSignalProcessorManager(DeviceInterface calInterface)

		/// <summary>
		/// Null for calorimeters that never had a processor, which is the case for any non-modeled
		/// measurement type.
		/// </summary>
		private SignalProcessorManager GetSignalProcessorManager(DeviceInterface calInterface)
		{
			if (!m_signalProcessorManagers.ContainsKey(calInterface))
			{
				return null;
			}
			else
			{
				return m_signalProcessorManagers[calInterface];
			}
		}
		#endregion
		
		#region void initWizard()

		/// <summary>
		/// Adds the titration settings with their defaults, then loads or creates the injection
		/// table and builds the two grid views over it. A DataSetException is passed to
		/// Unexpected.exception, and in that case the grids may be left unset.
		/// </summary>
		protected override void initWizard()
		{
			base.initWizard();
			
			try
			{
				DataSet wizardSettings = WizardSettings;
				DataSetUtil.addIntegerValue(wizardSettings, "titrationIntervals", TITR_INTERVAL_FIXED);
				DataSetUtil.addFloatValue(wizardSettings, "fixedInterval", new double?(DEFAULT_FIXED_INTERVAL));
				DataSetUtil.addFloatValue(wizardSettings, "maxInterval", new double?(DEFAULT_MAX_INTERVAL));
				DataSetUtil.addFloatValue(wizardSettings, "minBaselineDuration", new double?(DEFAULT_MIN_BASELINE_DURATION));
				DataSetUtil.addBooleanValue(wizardSettings, "performCalibration", false);
				DataSetUtil.addIntegerValue(wizardSettings, "measurementType");
				DataSetUtil.addBooleanValue(wizardSettings, "nonDifferentialMeasurement", false);
				DataSetUtil.addBooleanValue(wizardSettings, "performBindingAnalysis", false);

				// A new table gets both columns. A table loaded without "duration" has one added,
				// and every existing row is filled with 10 s, so each row has a duration for
				// PickFilterTimeConstant and the dispense step.
				if (!wizardSettings.exists("titrations"))
				{
					titrations = new TableValue();
					wizardSettings.addValue(titrations, "titrations");

				    using (titrations.Lock(LockType.WRITE))
				    {
                        titrations.addDoubleColumn("volume", LabAssistantResources.GetDefaultString("volume"),
                                                      LabAssistantResources.GetDefaultString("volume"), "l");
                        titrations.addDoubleColumn("duration", "Duration", "Duration", "s");
				    }
				}
				else
				{
					titrations = wizardSettings.getTable("titrations");

				    using (titrations.Lock(LockType.WRITE))
				    {
				        if (!titrations.hasColumn("duration"))
				        {
				            IDoubleVector durationColumn = titrations.addDoubleColumn("duration");
				            int height = titrations.getHeight();
				            for (int i = 0; i < height; i++)
				            {
				                durationColumn.Add(10);
				            }
				        }
				    }
				}

				string titrVolume = LabAssistantResources.GetDefaultString("titrVolume");

				// Both matrices read the table through Titrations. Volumes are shown with the
				// micro prefix.
				titrExpMatrix = new TitrTableMatrix(this);
				titrExpMatrix.addColumn(Titrations, "volume", titrVolume, false, Prefix.MICRO);
				titrExpMatrix.setColumnDefaultValue(Titrations, "duration", new CDouble(10.0));

				titrExpMatrixServer = new GridMatrixServer(titrExpMatrix);

				titrExpMatrixFull = new TitrTableMatrix(this);
				titrExpMatrixFull.addColumn(Titrations, "volume", titrVolume, false, Prefix.MICRO);
				titrExpMatrixFull.addColumn(Titrations, "duration", "Duration", false);

				titrExpMatrixServerFull = new GridMatrixServer(titrExpMatrixFull);

			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}
		#endregion
		
		#region override int GetExpectedHits(int pageId)

		/// <summary>
		/// One hit per injection row on the baseline and titration pages; other pages follow the
		/// base count.
		/// </summary>
		public override int GetExpectedHits(int pageId)
		{
			if (pageId == PAGE_BASELINE || pageId == PAGE_TITRATION)
			{
				using (titrations.Lock(LockType.READ))
				{
					int volumeHeight = titrations.getHeight();
					return volumeHeight;
				}
			}
			else
			{
				return base.GetExpectedHits(pageId);
			}
		}
		#endregion
		
		#region int TitrationsPerformed { get; }

		/// <summary>
		/// Read by TitrTableMatrix to find the boundary of rows already performed.
		/// </summary>
		public int TitrationsPerformed
		{
			get
			{
				return nTitrationsPerformed;
			}
		}
		#endregion

		#region TableValue Titrations { get; }

		public TableValue Titrations
		{
			get
			{
				return titrations;
			}
		}
		#endregion

		#region GridMatrixServer TitrationGridServer { get; }

		public GridMatrixServer TitrationGridServer
		{
			get
			{
				return titrExpMatrixServer;
			}
		}
		#endregion

		#region GridMatrixServer FullTitrationGridServer { get; }

		public GridMatrixServer FullTitrationGridServer
		{
			get
			{
				return titrExpMatrixServerFull;
			}
		}
		#endregion
	
		#region bool CanFinish { get; }

		/// <summary>
		/// Finishing is allowed only on the sign-off page.
		/// </summary>
		protected override bool CanFinish
		{
			get
			{
				return CurrentPage == PAGE_SIGN_OFF;
			}
		}
		#endregion

		#region override bool CanSkipPage { get; }

		/// <summary>
		/// Device pages can be skipped only once a device is chosen, and the injection page only
		/// once the table has a row. The calibration and fit pages can never be skipped, because
		/// their flags drive GetNextPage.
		/// </summary>
		public override bool CanSkipPage 
		{
			get {
				switch (CurrentPage)
				{
					case PAGE_CHOOSE_CALORIMETER:
						return isDeviceInterfaceSelected(PAGE_CHOOSE_CALORIMETER);

					case PAGE_PUMP_DEVICE:
						return isDeviceInterfaceSelected(PAGE_PUMP_DEVICE);
					
					case PAGE_WELCOME:
						return true;
				    
					case PAGE_ENTER_SAMPLE_INFO:
						return true;
				    
					case PAGE_TITRATIONS:
					{
						int volumeHeight;
						using (titrations.Lock(LockType.READ))
						{
							 volumeHeight = titrations.getHeight();
						}
						return volumeHeight > 0;
					}
				    
					case PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE:
						return true;
				    case PAGE_CALIBRATING_PARAMETERS:
					    return false;
				    case PAGE_OPTIMIZING_FIT:
					    return false;
				    default:
						return base.CanSkipPage;
				}
			}
		}
		#endregion
		
		#region DoubleEx GetTitrationTimeLeft()

		/// <summary>
		/// Seconds left in the current fixed interval, counted from the section start and never
		/// below zero. Example: interval 300 and section started 120 s ago gives 180. Outside a
		/// fixed-interval titration the result is undefined.
		/// </summary>
		public DoubleEx GetTitrationTimeLeft()
		{
			lock (SyncRoot)
			{
				if (CurrentPage == PAGE_TITRATION && WizardSettings.getInteger("titrationIntervals").intValue() == TITR_INTERVAL_FIXED)
				{
					double now = AbsTime.Now.ToDouble();
					double start = getSectionStart();
					double intervalLength = WizardSettings.getRawFloat("fixedInterval");
					return System.Math.Max(0, intervalLength - (now - start));
				}
				else
				{
					return DoubleEx.Undefined;
				}
			}
		}
		#endregion
		
		#region double? GetParameterCalibrationTimeLeft()

		/// <summary>
		/// Seconds until the 600 s calibration wait ends, never below zero. Null until the
		/// calibration page has recorded its start time.
		/// </summary>
		public double? GetParameterCalibrationTimeLeft()
		{
			lock (SyncRoot)
			{
				if (timeStartParameterCalibration == null)
				{
					return null;
				}
                double now = AbsTime.GetDoubleAbsoluteTime();
				return System.Math.Max((timeStartParameterCalibration.Value + DurationParameterCalibration) - now, 0.0);
			}
		}
		#endregion
		
		#region override void OnTimer()

		/// <summary>
		/// Feedback state shared by OnPageReached and OnTimer. The dwindle pair keeps agitation at
		/// 1.0 after an injection until its deadline. The stable flag and the two deadlines step
		/// the regulator initialization. m_feedbackBaseline holds the fitted baseline passed with
		/// later agitation settings.
		/// </summary>
		private bool m_pendingDwindle = false;
        private AbsTime m_timeDwindle = AbsTime.Undefined;
		private bool m_isFeedbackStable = false;
        private AbsTime m_timeFeedbackFitComplete = AbsTime.Undefined;
		private FeedbackBaseline m_feedbackBaseline = null;
        private AbsTime m_timeFeedbackInitializationComplete = AbsTime.Undefined;

		/// <summary>
		/// Runs on the wizard timer. On the finishing and calibration pages it holds agitation at 0
		/// with the fitted baseline. On the regulator, titration and calibration pages it may
		/// advance with Next, and on other pages it defers to the base timer. A DataSetException
		/// from reading settings is passed to Unexpected.exception.
		/// </summary>
		protected override void OnTimer()
		{
			double now = AbsTime.Now.ToDouble();
			
			IDeviceInterfaceDataAccessor[] accessors = getCalorimeterAccessors();
			
			try
			{
				if (CurrentPage == PAGE_FINISHING || CurrentPage == PAGE_CALIBRATING_PARAMETERS)
				{
					foreach (IDeviceInterfaceDataAccessor accessor in accessors)
					{
						IFeedbackControlInterface feedbackControl = GetFeedbackControl(accessor);
						if (feedbackControl != null)
						{
							feedbackControl.SetFeedbackAgitation(0.0, m_feedbackBaseline);
						}
					}
				}
				
				switch (CurrentPage)
				{
					// Regulator initialization in three steps. First it waits until every
					// feedback-controlled calorimeter is stable, then starts a baseline fit with a
					// 180 s deadline. When a deadline passes it ends the fit, keeps the baseline,
					// and allows 300 s more before Next.
					case PAGE_INITIALIZING_REGULATOR:
						if (!m_isFeedbackStable)
						{
							// Checked on each tick until it is true once; the flag then stays set,
							// so the fit is not started again.
							m_isFeedbackStable = IsTrueForAllCalorimeters(delegate(DeviceInterface calInterface)
										                                          {
										                                          	IFeedbackControlInterface res = GetFeedbackControl(calInterface);
										                                          	// A calorimeter without feedback control is
										                                          	// skipped, as the other callers skip it.
										                                          	return res == null || res.IsStable;
										                                          });
							if (m_isFeedbackStable)
							{
								foreach (IDeviceInterfaceDataAccessor accessor in accessors)
								{
									IFeedbackControlInterface res = GetFeedbackControl(accessor);
									if (res != null)
									{
										res.BeginFitFeedbackBaseline();
									}
								}
								m_timeFeedbackFitComplete = AbsTime.Now + TimeSpan.FromSeconds(180);
							}
						}
						
						// This fires on whichever deadline is set: the 60 s one from entering the
						// page, or the 180 s one set once all are stable. Clearing the deadline
						// makes it run only once.
						if (m_timeFeedbackFitComplete.Valid && AbsTime.Now > m_timeFeedbackFitComplete)
						{
							m_timeFeedbackFitComplete = AbsTime.Undefined;
							
						    foreach (IDeviceInterfaceDataAccessor accessor in accessors)
						    {
						    	IFeedbackControlInterface res = GetFeedbackControl(accessor);
						    	if (res != null)
						    	{
						    		// With several calorimeters, the baseline from the last one
						    		// with feedback control is the one kept.
						    		m_feedbackBaseline = res.EndFitFeedbackBaseline(true);
						    	}
						    }
						    
						    m_timeFeedbackInitializationComplete = AbsTime.Now + TimeSpan.FromSeconds(300);
						    
						    foreach (IDeviceInterfaceDataAccessor accessor in accessors)
						    {
						    	IFeedbackControlInterface res = GetFeedbackControl(accessor);
						    	if (res != null)
						    	{
						    		res.SetFeedbackAgitation(0.0, m_feedbackBaseline);
						    	}
						    }
						    
						}
						
						// Reasserts zero agitation on each tick so that the fitted baseline, once
						// there is one, is applied.
						foreach (IDeviceInterfaceDataAccessor accessor in accessors)
						{
							IFeedbackControlInterface res = GetFeedbackControl(accessor);
							if (res != null)
							{
								res.SetFeedbackAgitation(0.0, m_feedbackBaseline);
							}
						}
						
						if (m_timeFeedbackInitializationComplete.Valid &&
                           AbsTime.Now > m_timeFeedbackInitializationComplete)
                        {
							Next();
						}
						
						break;
					// Agitation stays at 1.0 until the dwindle time set by the injection, then
					// drops to 0. Under fixed intervals the page moves on once the interval has
					// passed; GetNextPage then returns PAGE_TITRATION again for the next row or
					// PAGE_FINISHING after the last one.
					case PAGE_TITRATION:
						if (m_pendingDwindle && AbsTime.Now > m_timeDwindle)
						{
							m_pendingDwindle = false;
						}

						foreach (IDeviceInterfaceDataAccessor accessor in accessors)
						{
							IFeedbackControlInterface res = GetFeedbackControl(accessor);
							if (res != null)
							{
								if (m_pendingDwindle)
						    	{
	 								res.SetFeedbackAgitation(1.0, m_feedbackBaseline);
						    	}
						    	else
						    	{
									res.SetFeedbackAgitation(0.0, m_feedbackBaseline);
						    	}
							}
						}

						// If titration intervals is fixed the wizard can go to the next page
						// as soon as the fixed interval has been performed.
						if (WizardSettings.getInteger("titrationIntervals").intValue() == TITR_INTERVAL_FIXED &&
							now >= getSectionStart() + WizardSettings.getFloat("fixedInterval").doubleValue())
						{
							Next();
						}

						break;
					
					// Advances once after the 600 s wait. The flag both stops repeat calls and
					// lets GetNextPage go on to PAGE_OPTIMIZING_FIT.
					case PAGE_CALIBRATING_PARAMETERS:
						if (timeStartParameterCalibration.HasValue &&
						    now >= timeStartParameterCalibration + DurationParameterCalibration &&
						    !areParametersCalibrated)
						{
							areParametersCalibrated = true;
							Next();
						}
						break;
						
					default:
						base.OnTimer();
						break;
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}
		#endregion
		
		#region double calculateBaselineStart(double mainStart, double baselineEnd)

		// Between the end of a titration interval and the next injection, that is, at the end of the injection interval.
		private double calculateBaselineStart(double mainStart, double baselineEnd)
		{
			// Places the baseline at three quarters of the way from the titration start to its
			// end. Example: start 1000 and end 1300 give 1225.
			return mainStart + (baselineEnd - mainStart) * 3.0 / 4.0;
		}
		#endregion
		
		#region void addBaselineSection()

		/// <summary>
		/// Adds a baseline section after the titration just finished. Its start is derived from the
		/// last section of the first calorimeter's table, which is the MAIN section added when that
		/// injection began. It is numbered with the current injection count.
		/// </summary>
		private void addBaselineSection()
		{
			TableSectionsValue sections = getSections();
			int nSections;
			
			using (sections.Lock(LockType.WRITE))
			{
				nSections = sections.getNumSections();

				TableValue tab = getCalorimeterSignalTable(0);
				double baselineStart = sections.getSectionStart(tab, nSections - 1);
				double baselineEnd = sections.getSectionEnd(tab, nSections - 1);
				double newBaselineStart = calculateBaselineStart(baselineStart, baselineEnd);

				string name = string.Format(LabAssistantResources.GetDefaultString("baseline#"), nTitrationsPerformed);
				TableSection section = new TableSection(SectionType.BASELINE, name, newBaselineStart);
				sections.addSection(section);
			}
		}
		#endregion

		#region override void OnExperimentInitialised()

		/// <summary>
		/// After the base setup, rebinds each calorimeter's processor to its "signal" history now
		/// that the experiment exists. For modeled types it also turns off using the baseline
		/// average as an offset.
		/// </summary>
		protected override void OnExperimentInitialised()
		{
			base.OnExperimentInitialised();
			
			IDeviceInterfaceDataAccessor[] calAccessors = getCalorimeterAccessors();
			for (int i = 0; i < calAccessors.Length; i++)
			{
				DeviceInterface calInterface = calAccessors[i].getInterface();
				ExtractedHistory signal = calAccessors[i].GetExtractedHistory("signal");
				TableValue signalTable = (TableValue) signal.HistoryValue;
				UpdateSignalProcessor(calInterface, signalTable);
			}
			
			if (IsMeasurementTypeModeled)
			{
				DataSet wizardSettings = WizardSettings;
				wizardSettings.setBoolean("useBlAverageAsOffset", false);
			}
		}
		#endregion
		
		#region void SetMeasurementType(MeasurementType measurementType)

		/// <summary>
		/// The base class only knows base types. ModeledCorrection is stored as HeatFlow, and
		/// ModeledFeedback as ControlledFeedback.
		/// </summary>
		protected override void SetMeasurementType(MeasurementType measurementType)
		{
			// The casts let the extended values be compared with the base enum.
			if (measurementType == (MeasurementType) MeasurementTypeExt.ModeledCorrection)
			{
				measurementType = MeasurementType.HeatFlow;
			}
			if (measurementType == (MeasurementType) MeasurementTypeExt.ModeledFeedback)
			{
				measurementType = MeasurementType.ControlledFeedback;
			}
			base.SetMeasurementType(measurementType);
		}
		#endregion
		
		#region DeviceInterface[] CalorimeterInterfaces { get; }

		/// <summary>
		/// A new array on each call, in the same order as getCalorimeterAccessors.
		/// </summary>
		private DeviceInterface[] CalorimeterInterfaces
		{
			get
			{
				IDeviceInterfaceDataAccessor[] calAccessors = getCalorimeterAccessors();
				DeviceInterface[] calInterfaces = new DeviceInterface[calAccessors.Length];
				for (int i = 0; i < calInterfaces.Length; i++)
				{
					calInterfaces[i] = calAccessors[i].getInterface();
				}
				return calInterfaces;
			}
		}
		#endregion

		#region DeviceCapabilityCollection CommonCalorimeterDeviceCapability { get; }

		/// <summary>
		/// Capabilities that every selected calorimeter has. It reads the first element directly,
		/// so at least one calorimeter must be selected.
		/// </summary>
		private DeviceCapabilityCollection CommonCalorimeterDeviceCapability
		{
			get
			{
				DeviceInterface[] calInterfaces = CalorimeterInterfaces;
				DeviceCapabilityCollection deviceCapabilities = calInterfaces[0].Capabilities;
				for (int i = 1; i < calInterfaces.Length; i++)
				{
					deviceCapabilities = DeviceCapabilityCollection.Intersection(deviceCapabilities, calInterfaces[i].Capabilities);
				}

				return deviceCapabilities;
			}
		}

		#endregion

		#region void OperateOnAllCalorimeters(CalorimeterOperator calOperator)

		private delegate void CalorimeterOperator(DeviceInterface calInterface);

		private void OperateOnAllCalorimeters(CalorimeterOperator calOperator)
		{
			DeviceInterface[] calInterfaces = CalorimeterInterfaces;
			for (int i = 0; i < calInterfaces.Length; i++)
			{
				calOperator(calInterfaces[i]);
			}
		}

		#endregion

		#region bool IsTrueForAllCalorimeters(CalorimeterFilter filter)

		private delegate bool CalorimeterFilter(DeviceInterface calInterface);
		
		/// <summary>
		/// Stops at the first calorimeter that fails. With no calorimeters the result is true.
		/// </summary>
		private bool IsTrueForAllCalorimeters(CalorimeterFilter filter)
		{
			DeviceInterface[] calInterfaces = CalorimeterInterfaces;
			for (int i = 0; i < calInterfaces.Length; i++)
			{
				if (!filter(calInterfaces[i]))
				{
					return false;
				}
			}
			return true;
		}

		#endregion
		
		#region bool IsTrueForAnyCalorimeter(CalorimeterFilter filter)

		/// <summary>
		/// Stops at the first calorimeter that passes. With no calorimeters the result is false.
		/// </summary>
		private bool IsTrueForAnyCalorimeter(CalorimeterFilter filter)
		{
			DeviceInterface[] calInterfaces = CalorimeterInterfaces;
			for (int i = 0; i < calInterfaces.Length; i++)
			{
				if (filter(calInterfaces[i]))
				{
					return true;
				}
			}
			return false;
		}
		#endregion

		#region void updateMeasurementType()

		/// <summary>
		/// Reconciles the stored measurement type with what the selected calorimeters can do. When
		/// nothing is stored, each capability that all calorimeters support and currently use
		/// proposes its type. The checks run in a fixed order, so a later match replaces an earlier
		/// one. A stored type whose capability is missing is cleared; every test looks at the
		/// stored value and not at the proposal.
		/// </summary>
		private void updateMeasurementType()
		{
			try
			{
				DataSet wizardSettings = WizardSettings;
				CInteger measurementTypeBox = wizardSettings.getInteger("measurementType");
				DeviceCapabilityCollection deviceCapabilities = CommonCalorimeterDeviceCapability;

				CInteger newMeasurementType = measurementTypeBox;
				
				if (deviceCapabilities.HasCapability(CalorimeterCapabilityIds.DefineFeedback))
				{
					bool isUsingFeedbackAsMeasurementType = IsTrueForAllCalorimeters(
						delegate(DeviceInterface calInterface)
					       	{
					       		// The capability check above means every calorimeter supports this
					       		// interface, so the direct cast is expected to succeed.
					       		IDefineFeedbackInterface res = (IDefineFeedbackInterface)calInterface;
					       		return res.isUsingFeedBackSignal();
					       	}
	                	);
					if (measurementTypeBox == null)
					{
						if (isUsingFeedbackAsMeasurementType)
						{
							newMeasurementType = new CInteger((int)MeasurementType.HeatFlow);
						}
					}
				}
				else if (measurementTypeBox != null && measurementTypeBox.intValue() == (int)MeasurementType.HeatFlow)
				{
					newMeasurementType = null;
				}

				if (deviceCapabilities.HasCapability(CalorimeterCapabilityIds.FeedbackControl))
				{
					bool isUsingFeedback = IsTrueForAllCalorimeters(
						delegate(DeviceInterface calInterface)
					       	{
					       		IFeedbackControlInterface res = (IFeedbackControlInterface)calInterface;
					       		return res.IsUsingControlledFeedback();
					       	}
	                	);
					if (measurementTypeBox == null)
					{
						if (isUsingFeedback)
						{
							newMeasurementType = new CInteger((int)MeasurementType.ControlledFeedback);
						}
					}
				}
				else if (measurementTypeBox != null && measurementTypeBox.intValue() == (int)MeasurementType.ControlledFeedback)
				{
					newMeasurementType = null;
				}

				if (deviceCapabilities.HasCapability(CalorimeterCapabilityIds.DefineDynamicCorrection))
				{
					bool isUsingDynamicCorrection = IsTrueForAllCalorimeters(
						delegate(DeviceInterface calInterface)
					       	{
					       		IDefineDynamicCorrectionInterface res = (IDefineDynamicCorrectionInterface) calInterface;
					       		return res.IsUsingDynamicallyCorrectedSignal();
					       	}
	                	);
					if (measurementTypeBox == null)
					{
						if (isUsingDynamicCorrection)
						{
							newMeasurementType = new CInteger((int) MeasurementType.DynamicCorrection);
						}
					}
				}
				else if (measurementTypeBox != null && measurementTypeBox.intValue() == (int)MeasurementType.DynamicCorrection)
				{
					newMeasurementType = null;
				}

				if (deviceCapabilities.HasCapability(CalorimeterCapabilityIds.DefineRawHeatFlow))
				{
					bool isUsingRawHeatFlow = IsTrueForAllCalorimeters(
						delegate(DeviceInterface calInterface)
					       	{
					       		IDefineRawHeatFlowInterface res = (IDefineRawHeatFlowInterface) calInterface;
					       		return res.isUsingRawHeatFlowSignal();
					       	}
	                	);
					if (measurementTypeBox == null)
					{
						if (isUsingRawHeatFlow)
						{
							newMeasurementType = new CInteger((int) MeasurementType.HeatFlow);
						}
					}
				}
				else if (measurementTypeBox != null && measurementTypeBox.intValue() == (int) MeasurementType.HeatFlow)
				{
					newMeasurementType = null;
				}

				// ModeledFeedback needs feedback control and a raw signal. This check runs only
				// when the FoolProve setting is off.
				if (!LabAssistantSettings.FoolProve)
				{
					if (!deviceCapabilities.HasCapability(CalorimeterCapabilityIds.FeedbackControl) || !HasRawSignal)
					{
						if (measurementTypeBox != null &&
						    measurementTypeBox.intValue() == (int)MeasurementTypeExt.ModeledFeedback)
						{
							newMeasurementType = null;
						}
					}
				}

				// ModeledCorrection needs the raw heat flow capability and a raw signal on every
				// calorimeter.
				if (!deviceCapabilities.HasCapability(CalorimeterCapabilityIds.DefineRawHeatFlow) || !HasRawSignal)
				{
					// Raw heat flow is not enabled
					if (measurementTypeBox != null &&
					    measurementTypeBox.intValue() == (int) MeasurementTypeExt.ModeledCorrection)
					{
						newMeasurementType = null;
					}
				}
				
				// A null type blocks GetNextPage from leaving the interval and measurement type
				// page until the user picks one.
				wizardSettings.setInteger("measurementType", newMeasurementType);

			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}
		#endregion
		
		#region void SnapSections()

		/// <summary>
		/// Moves each MAIN section start back to a measured sample time, using the first
		/// calorimeter's time column. It then shortens the section before it so that the two do not
		/// overlap. Example: a start of 1000.4 with samples at 999, 1000 and 1001 moves to the
		/// latest sample time the scanner finds below it. A start with no earlier sample is left as
		/// it is.
		/// </summary>
		private void SnapSections()
		{
			// Adjust sections to measured data times
			
			TableValue tab = getCalorimeterSignalTable(0);
			TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(tab, false);
			
			IDoubleArray times = tab.getTimeColumn("time");
			GaltaVan.Util.StdMath.IncrementalVectorScanner scanner = new GaltaVan.Util.StdMath.IncrementalVectorScanner(times);
			using (sections.Lock(LockType.WRITE))
			{
				
				for (int i = 0; i < sections.getNumSections(); i++)
				{
					TableSection section = sections.Get(i);
					if (section.getType() == SectionType.MAIN)
					{
						double injectionEnd = section.getStart();
						int highestMeasurement = scanner.findLastLower(injectionEnd);
						if (highestMeasurement >= 0)
						{
							double newInjectionEnd = times[highestMeasurement];
							section.setStart(newInjectionEnd);
							
							if (i > 0)
							{
								TableSection prevSection = sections.Get(i - 1);
								if (prevSection.GetEffectiveEnd(tab) > newInjectionEnd)
								{
									prevSection.setEnd(newInjectionEnd);
								}
							}
						}
					}
				}
			}
		}
		#endregion
		
		#region FeedbackControlInterface GetFeedbackControl(DeviceInterface calInterface)

		/// <summary>
		/// Null while customizing, for measurement types that are not feedback types, and for
		/// calorimeters that do not implement the interface. Every caller skips null, so only real
		/// runs with feedback drive the regulator.
		/// </summary>
		private IFeedbackControlInterface GetFeedbackControl(DeviceInterface calInterface)
		{
			if (IsCustomizing)
			{
				return null;
			}
			
			if (!IsMeasurementTypeFeedback)
			{
				return null;
			}
			
			IFeedbackControlInterface res = calInterface as IFeedbackControlInterface;
			if (res == null)
			{
				return null;
			}
			return res;
		}
		#endregion
		
		#region FeedbackControlInterface GetFeedbackControl(IDeviceInterfaceDataAccessor accessor)

		private IFeedbackControlInterface GetFeedbackControl(IDeviceInterfaceDataAccessor calAccessor)
		{
			return GetFeedbackControl(calAccessor.getInterface());
		}
		#endregion

		#region override void OnPageReached(bool forward, bool firstTime)

		/// <summary>
		/// Starts the work for each page as it is entered. The agitation steps before the switch
		/// apply on top of each page's own case. Pages with no case of their own, including the
		/// baseline pages handled above, go on to the base handler.
		/// </summary>
		protected override void OnPageReached(bool forward, bool firstTime)
		{
			int currentPage = CurrentPage;

			IDeviceInterfaceDataAccessor[] accessors = getCalorimeterAccessors();

			// Agitation is set to 0 with no baseline, because none has been fitted yet.
			if (currentPage == PAGE_WELCOME_SEALING)
			{
				foreach(IDeviceInterfaceDataAccessor accessor in accessors)
				{
					IFeedbackControlInterface feedbackControl = GetFeedbackControl(accessor);
					if (feedbackControl != null)
					{
						feedbackControl.SetFeedbackAgitation(0.0, null);
					}
				}
				
			}
			// A baseline fit starts when the initial baseline is reached. Just below, the same
			// page also has agitation set with whatever baseline is held so far.
			if (currentPage == PAGE_WELCOME_TITRATING)
			{
				foreach(IDeviceInterfaceDataAccessor accessor in accessors)
				{
					IFeedbackControlInterface feedbackControl = GetFeedbackControl(accessor);
					if (feedbackControl != null)
					{
						feedbackControl.BeginFitFeedbackBaseline();
					}
				}
			}
			
			if (currentPage == PAGE_WELCOME_TITRATING ||
			    currentPage == PAGE_FINISHING ||
			    currentPage == PAGE_CALIBRATING_PARAMETERS)
			{
				foreach(IDeviceInterfaceDataAccessor accessor in accessors)
				{
					IFeedbackControlInterface feedbackControl = GetFeedbackControl(accessor);
					if (feedbackControl != null)
					{
						feedbackControl.SetFeedbackAgitation(0.0, m_feedbackBaseline);
					}
				}
			}

			switch (currentPage)
			{
				case PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE:
					if (!IsCustomizing)
					{
						updateMeasurementType();
					}
					break;

				// Clears agitation and sets a 60 s deadline, then starts the 1 s timer so that
				// OnTimer can run the stability and fit sequence.
				case PAGE_INITIALIZING_REGULATOR:
					foreach(IDeviceInterfaceDataAccessor accessor in accessors)
					{
						IFeedbackControlInterface feedbackControl = GetFeedbackControl(accessor);
						if (feedbackControl != null)
						{
							feedbackControl.SetFeedbackAgitation(0.0, null);
						}
					}
					m_timeFeedbackFitComplete = AbsTime.Now + TimeSpan.FromSeconds(60);
					StartTimer(1000, true);
					break;
				
				// One injection per entry. The order is: autosave, count the injection, read its
				// duration, brace the receptacles, raise agitation, and dispense through the pump.
				// After that it updates the injection totals, opens a MAIN section at the time
				// taken before dispensing, sets the dwindle deadline and starts the timer. The
				// grids are then told to reshade the performed rows.
				case PAGE_TITRATION:
				{
					Experiment.Autosave(false);

					nTitrationsPerformed++;

					double currentInjectionDuration;
					using (titrations.Lock(LockType.READ))
					{
						titrations.getDoubleColumn("volume");
						IDoubleVector durationList = titrations.getDoubleColumn("duration");
						currentInjectionDuration = durationList[nTitrationsPerformed - 1];
					}

					foreach (IDeviceInterfaceDataAccessor calAccessor in accessors)
					{
						IInjectionReceptacleInterface res = calAccessor.getInterface() as IInjectionReceptacleInterface;
						if (res != null)
						{
							// The receptacle is braced for 40 s longer than the injection. A 10 s
							// injection gives 50 s.
							res.BraceForInjection(currentInjectionDuration + 40);
						}
						
						IFeedbackControlInterface feedbackControl = GetFeedbackControl(calAccessor);
						if (feedbackControl != null)
						{
							feedbackControl.SetFeedbackAgitation(1.0, m_feedbackBaseline);
						}
					}

					using (titrations.Lock(LockType.READ))
					{
						IDoubleVector volumeList = titrations.getDoubleColumn("volume");
						titrations.getDoubleColumn("duration");
						double currentInjectionVolume = volumeList[nTitrationsPerformed - 1];

						double before = AbsTime.Now.ToDouble();
							
						IDispenseInterface pumpProxy = (IDispenseInterface)getPumpAccessor().getInterface();
						// The pump may round the volume, and the rounded volume is both dispensed
						// and added to the running total.
						currentInjectionVolume = pumpProxy.CalculateExactDispenseVolume(currentInjectionVolume);
						pumpProxy.Dispense(currentInjectionVolume, currentInjectionDuration);

						DataSet experimentInfoSet = Experiment.ExperimentInfo.ExperimentInfoDataSet;
						experimentInfoSet.setInteger("numInjections", nTitrationsPerformed);
						double latestTotal = experimentInfoSet.getFloat("totalInjectionVolume").doubleValue() + currentInjectionVolume;
						experimentInfoSet.setFloat("totalInjectionVolume", latestTotal);
						
						string name = string.Format(LabAssistantResources.GetDefaultString("titration#"), nTitrationsPerformed);
						TableSectionsValue sections = getSections();
						sections.addSection(new TableSection(SectionType.MAIN, name, before));

						OnWizardStateChanged();
						const double interval = 120;

						// Agitation stays high for 120 s past the end of the injection. A 10 s
						// injection gives 130 s from now.
						m_timeDwindle = AbsTime.Now + TimeSpan.FromSeconds(currentInjectionDuration + interval);
						
						foreach (IDeviceInterfaceDataAccessor calAccessor in accessors)
						{
							IFeedbackControlInterface feedbackControl = GetFeedbackControl(calAccessor);
							if (feedbackControl != null)
							{
								// The dwindle phase is armed only when at least one calorimeter
								// has feedback control.
								m_pendingDwindle = true;
							}
						}
						
						StartTimer(1000, true);
					}

					titrExpMatrix.NotifyModified();
					titrExpMatrixFull.NotifyModified();
				}
					break;
				
				// Makes every processor model the heater, fires heater pulse A with the values
				// below on each calorimeter that supports pulses, and records the start time.
				// OnTimer then waits 600 s from that time.
				case PAGE_CALIBRATING_PARAMETERS:
					if (!IsCustomizing)
					{
						foreach (IDeviceInterfaceDataAccessor accessor in accessors)
						{
							DeviceInterface calInterface = accessor.getInterface();
							SignalProcessorManager manager = GetSignalProcessorManager(calInterface);
							if (manager != null)
							{
								manager.ModelHeater = true;
							}
						}
							
						double duration = 1e-6;
						double power = 100.0;
						
						foreach (IDeviceInterfaceDataAccessor accessor in accessors)
						{
							IHeaterPulseInterface res = accessor.getInterface() as IHeaterPulseInterface;
							if (res != null)
							{
								res.StartHeaterPulse(duration, power,
		                                             CalibrationHeater.A, null);
							}
						}
						
						StartTimer(1000, true);
						timeStartParameterCalibration = AbsTime.GetDoubleAbsoluteTime();
					}
					break;
				
				// Ends the experiment, aligns the sections with the samples, and runs the fit on a
				// lowest-priority thread. That thread calls Next itself when it is done, so the
				// page cannot advance before the fit ends.
				case PAGE_OPTIMIZING_FIT:
					if (!IsCustomizing)
					{
						// End current experiment. This is done to simplify autoanalysis.
						EndExperiment(false);
						
						SnapSections();
						
						ThreadEx optimizer = new ThreadEx(OptimizeFit);
						optimizer.Priority = System.Threading.ThreadPriority.Lowest;
						optimizer.Name = "Titration model optimizer";
						
						optimizer.Start();
					}
					break;
					
				// Agitation is cleared on every run. Outside customizing, the experiment is ended
				// and the sections aligned here as well, covering runs that reach sign-off without
				// the fit page.
				case PAGE_SIGN_OFF:
					foreach(IDeviceInterfaceDataAccessor accessor in accessors)
					{
						IFeedbackControlInterface feedbackControl = GetFeedbackControl(accessor);
						if (feedbackControl != null)
						{
							feedbackControl.SetFeedbackAgitation(0.0, null);
						}
					}
					if (!IsCustomizing)
					{
						// End current experiment. This is done to simplify autoanalysis.
						EndExperiment(false);
						SnapSections();
					}
					break;
				
				default:
					base.OnPageReached(forward, firstTime);
					break;
			}
		}
		#endregion
		
		#region void signalProcessorManager_ProgressReport(double val)

		/// <summary>
		/// Share of the total progress given to the calorimeter being fitted. With two calorimeters
		/// the second gets 0.5 to 1.0, so a report of 0.4 shows as 0.7.
		/// </summary>
		double m_optimizationChunkProgressStart = 0.0;
		double m_optimizationChunkProgressEnd = 1.0;
		
		private void signalProcessorManager_ProgressReport(double val)
		{
			m_optimizationProgress = m_optimizationChunkProgressStart +
				(m_optimizationChunkProgressEnd - m_optimizationChunkProgressStart) * val;
		}
		#endregion

		#region void OptimizeFit()

		/// <summary>
		/// Runs on the optimizer thread and fits each calorimeter's processor in turn. The finally
		/// block sets isOptimized and calls Next(true) even when the fit throws or there is nothing
		/// to fit, so the wizard always leaves PAGE_OPTIMIZING_FIT.
		/// </summary>
		private void OptimizeFit()
		{
			try
			{
				if (IsMeasurementTypeModeled)
				{
					IDeviceInterfaceDataAccessor[] calAccessors =
						getCalorimeterAccessors();
					for (int i = 0; i < calAccessors.Length; i++)
					{
						SignalProcessorManager manager = GetSignalProcessorManager(calAccessors[i].getInterface());
						if (manager != null)
						{
							m_optimizationChunkProgressStart = ((double)i/calAccessors.Length);
							m_optimizationChunkProgressEnd = ((double)(i + 1)/calAccessors.Length);

							DelegateProgressListener listener = new DelegateProgressListener(signalProcessorManager_ProgressReport);
							manager.PerformFinalCarefulSolve(listener);
						}
					}
				}
			}
			finally
			{
				isOptimized = true;
				Next(true);
			}
		}
		#endregion

		/// <summary>
		/// Start of the calibration wait, in absolute seconds. It stays null until the calibration
		/// page sets it.
		/// </summary>
		private double? timeStartParameterCalibration;
		private bool areParametersCalibrated = false;
		private bool isOptimized = false;
		
		/// <summary>
		/// Written by the optimizer thread and read through ModelOptimizationProgress, in the range
		/// 0 to 1.
		/// </summary>
		private double m_optimizationProgress = 0.0;

		public double ModelOptimizationProgress
		{
			get
			{
				return m_optimizationProgress;
			}
		}
		
		#region override void OnLeavingPage(bool forward, bool initiatedByController)

		/// <summary>
		/// Leaving a titration forward adds its baseline section. Leaving the settings page sets
		/// the baseline durations from the chosen type. Leaving the about-to-start page forward
		/// transfers the experiment. Only the remaining cases reach the base handler.
		/// </summary>
		protected override void OnLeavingPage(bool forward, bool initiatedByController)
		{
			if (CurrentPage == PAGE_TITRATION && forward)
			{
				addBaselineSection();
			}
			else if (CurrentPage == PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE)
			{
				// Due to weirdness of the wizard framework we have to manually adjust the baseline durations
				// to make sure the experiment runs the proper length.
                DataSet wizardSettings = WizardSettings;
                // 300 s by default, or 600 s for modeled types, so that the final baseline covers
                // the parameter calibration.
                double finalBaselineDuration = DEFAULT_FIXED_INTERVAL;
                if (IsMeasurementTypeModeled)
				{
					finalBaselineDuration = DurationParameterCalibration;
				}

                wizardSettings.setFloat("finalBaseline.baselineDuration", new DoubleEx(finalBaselineDuration));

                if (NeedToInitializeRegulator)
				{
					// Gives the regulator a 900 s initial baseline when a feedback type needs
					// initialization.
					double initialBaselineDuration = 900.0; // 15 min
					wizardSettings.setFloat("initialBaseline.baselineDuration", new DoubleEx(initialBaselineDuration));
				}
			}
			else if (CurrentPage == PAGE_POSITION_CALORIMETER && forward)
			{
				TransferExperiment();
			}
			else
			{
				base.OnLeavingPage(forward, initiatedByController);
			}

		}
		#endregion

		/// <summary>
		/// Both checks test the fixed welcome and sign-off pages; a resumed run that starts
		/// elsewhere through FirstPage is not treated as being on its first page.
		/// </summary>
		public override bool IsFirstPage
		{
			get {
				return CurrentPage == PAGE_WELCOME;
			}
		}

		public override bool IsLastPage
		{
			get {
				return CurrentPage == PAGE_SIGN_OFF;
			}
		}

		#region protected override int FirstPage { get; }

		protected override int FirstPage
		{
			get
			{
				return firstPage;
			}
		}

		/// <summary>
		/// Starts at the welcome page. DoResume moves it to the baseline wait, the calibration, the
		/// final baseline wait or sign-off.
		/// </summary>
		private int firstPage = PAGE_WELCOME;

		#endregion
		
		#region int GetNextPage()

		/// <summary>
		/// Page flow of the wizard. A result of -1 keeps the wizard on the current page until its
		/// condition is met: a device chosen, a row entered, a type chosen, calibration finished,
		/// or fit complete. When customizing, most guards are bypassed and the run-only pages are
		/// skipped.
		/// </summary>
		protected override int GetNextPage()
		{
			switch (CurrentPage)
			{
				case PAGE_WELCOME:				
					 return PAGE_CHOOSE_CALORIMETER;
				
				case PAGE_CHOOSE_CALORIMETER:
					if (isDeviceInterfaceSelected(PAGE_CHOOSE_CALORIMETER) || IsCustomizing)
					{
					    return PAGE_PUMP_DEVICE;
					}
					else
					{
						return -1;
					}
				
				case PAGE_PUMP_DEVICE:
					if (isDeviceInterfaceSelected(PAGE_PUMP_DEVICE) || IsCustomizing)
					{
						return PAGE_ENTER_SAMPLE_INFO;
					}
					else
					{
						return -1;
					}
				
				case PAGE_ENTER_SAMPLE_INFO:
					return PAGE_TITRATIONS;
				
				case PAGE_TITRATIONS:
					if (IsCustomizing)
					{
						return PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE;
					}
					int volumeHeight;
				    using (titrations.Lock(LockType.READ))
					{
						volumeHeight = titrations.getHeight();
					}
					if (volumeHeight > 0)
					{
						return PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE;
					}
					else
					{
						return -1;
					}

				case PAGE_TITRATION_INTERVALS_AND_MEASUREMEN_TYPE:
					if (IsCustomizing)
					{
						return PAGE_WELCOME_SEALING;
					}
					try
					{
						CInteger measurementType = WizardSettings.getInteger("measurementType");
						if (measurementType != null)
						{
							return PAGE_POSITION_CALORIMETER;
						}
					}
					catch (DataSetException e)
					{
						Unexpected.exception(e);
					}

					return -1;

				case PAGE_POSITION_CALORIMETER:
				    DataSet wizardSettings = WizardSettings;
					try
					{
						if (wizardSettings.getRawBoolean("performCalibration"))
						{
							return PAGE_CALIBRATION;
						}
					}
					catch (DataSetException e)
					{
						Unexpected.exception(e);
					}

					return PAGE_WELCOME_SEALING;
				
				case PAGE_CALIBRATION:
					// Stays on the calibration page while any calorimeter still reports a dynamic
					// calibration in progress. Every calorimeter must implement
					// IDefineDynamicCorrectionInterface for this cast.
					bool isPerformingCalibration = IsTrueForAnyCalorimeter(
						delegate(DeviceInterface calInterface)
						       	{
						       		IDefineDynamicCorrectionInterface res = (IDefineDynamicCorrectionInterface)calInterface;
						       		return res.IsPerformingDynamicCalibration;
						       	}
                		);
					if (!isPerformingCalibration)
					{
						return PAGE_WELCOME_SEALING;
					}

					return -1;

				case PAGE_WELCOME_SEALING:
					if (IsCustomizing)
					{
					    return PAGE_SIGN_OFF;
					}
					if (NeedToInitializeRegulator)
					{
						return PAGE_INITIALIZING_REGULATOR;
					}
					return PAGE_WELCOME_TITRATING;

				case PAGE_INITIALIZING_REGULATOR:
					return PAGE_WELCOME_TITRATING;
				
				case PAGE_WELCOME_TITRATING:
					return PAGE_TITRATION;
				// Loops back to PAGE_TITRATION until the count reaches the number of table rows.
				// Example: with 3 rows, the third pass returns PAGE_FINISHING.
				case PAGE_TITRATION:
					using (titrations.lockNonRecursive(LockType.READ))
					{
						int height = titrations.getHeight();
						if (nTitrationsPerformed >= height)
						{
							return PAGE_FINISHING;
						}
						else
						{
							return PAGE_TITRATION;
						}
					}

				case PAGE_WELCOME_FINISHING:
					return PAGE_FINISHING;
				// Goes to the calibration and fit pages only for modeled types with at least one
				// processor; otherwise straight to sign-off.
				case PAGE_FINISHING:
					if (IsMeasurementTypeModeled && m_signalProcessorManagers.Count > 0)
					{
						return PAGE_CALIBRATING_PARAMETERS;
					}
					return PAGE_SIGN_OFF;
				
				case PAGE_CALIBRATING_PARAMETERS:
					if (areParametersCalibrated || IsCustomizing)
					{
						return PAGE_OPTIMIZING_FIT;
					}
					return -1;
					
				case PAGE_OPTIMIZING_FIT:
					if (isOptimized || IsCustomizing)
					{
						return PAGE_SIGN_OFF;
					}
					return -1;
				
				default:
					return -1;
			}
		}
		#endregion

		#region bool AllowPrevious { get; }

		/// <summary>
		/// Going back is blocked once injecting has begun and during the fit. From sign-off it is
		/// allowed only while customizing.
		/// </summary>
		protected override bool AllowPrevious
		{
			get {
				switch (CurrentPage) {				
				    case PAGE_WELCOME_TITRATING:
				    case PAGE_WELCOME_FINISHING:
				    case PAGE_FINISHING:
				    case PAGE_TITRATION:
						return false;

				    case PAGE_SIGN_OFF:
						return IsCustomizing;

	                case PAGE_OPTIMIZING_FIT:
	                	return false;
				}

				return true;
			}
		}
		#endregion

		#region override void Finish()

		/// <summary>
		/// Finishing creates the results document from the experiment.
		/// </summary>
		public override void Finish()
		{
			Experiment.CreateResultsDocument(true);
		}
		#endregion
		
		#region protected override string ExperimentInfoType { get; }

		protected override string ExperimentInfoType
		{
			get { return "TitrationExperimentInfo"; }
		}
		#endregion
		
		#region OnExperimentEnded(bool forcedEnd)

		/// <summary>
		/// Stops the timer, then for each calorimeter table calls removeTimeInterval at the
		/// experiment start. It then stores a baseline definition: one polynomial segment built
		/// from the BASELINE section indexes and spanning every section index. This is saved in the
		/// table's info set under "baselineDefinition". The base handler runs last.
		/// </summary>
		protected internal override void OnExperimentEnded(bool forcedEnd)
		{
			StopTimer();
			
			TableValue[] calorimeterTables = getCalorimeterSignalTables();
			for (int i = 0; i < calorimeterTables.Length; i++)
			{
				TableValue tab = calorimeterTables[i];
				if (tab != null)
				{
					using (tab.Lock(LockType.WRITE))
					{
						DataSetUtil.removeTimeInterval(tab, Experiment.getExperimentStart(), false);

						TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(tab, false);
						if (sections != null)
						{
							int sectionCount = sections.getNumSections();
							IntVector baselinePieces = new IntVector();
							int[] allSections = new int[sectionCount];
							
							for (int j = 0; j < sectionCount; j++)
							{
								if (sections.Get(j).getType() == SectionType.BASELINE)
								{
									baselinePieces.Add(j);
								}
								allSections[j] = j;
							}
							
							PolynomialBaselineDefinition baselineDefinition = new PolynomialBaselineDefinition();

							int[] baselinePiecesArr = new int[baselinePieces.Count];
							((ICollection<int>) baselinePieces).CopyTo(baselinePiecesArr, 0);

							baselineDefinition.addPolynomSegment(2,
								baselinePiecesArr, allSections);

							DataSet infoSet = tab.createInfo();
							infoSet.addValue(baselineDefinition, "baselineDefinition");
						}
					}
				}
			}
			
			base.OnExperimentEnded(forcedEnd);
		}
		#endregion

		#region ExperimentResumeOption[] GetResumeOptions()

		/// <summary>
		/// An ended experiment can only be finished; any other state offers the final-baseline
		/// restart.
		/// </summary>
		public override ExperimentResumeOption[] GetResumeOptions() 
		{
			if (Experiment.PendingResumeExperimentState == ExperimentState.Ended)
			{
				return new ExperimentResumeOption[] { optDone };
			}
			else
			{
				return restartOptions;
			}
		}
		#endregion
		
		#region void DoResume(ExperimentResumeOption restartOption)

		/// <summary>
		/// With an option, resumes at the final baseline wait for the final-baseline option and at
		/// sign-off otherwise, and restores the pending state. Without one, it restarts from the
		/// initial baseline wait, or from the calibration when calibration is enabled, and puts the
		/// experiment back into the initialised state.
		/// </summary>
		protected override void DoResume (ExperimentResumeOption restartOption)
		{
			if (restartOption != null)
			{
				if (string.Equals(restartOption.OptionId, idOptObtainFinalBaseline))
				{
					firstPage = PAGE_WELCOME_FINISHING;
				}
				else
				{
					firstPage = PAGE_SIGN_OFF;
				}

				Experiment.RestorePendingResumeExperimentState();
			}
			else
			{
				firstPage = PAGE_WELCOME_SEALING;
				
				DataSet wizardSettings = WizardSettings;
				try
				{
					if (wizardSettings.getRawBoolean("performCalibration"))
					{
						firstPage = PAGE_CALIBRATION;
					}
				}
				catch (DataSetException e)
				{
					Unexpected.exception(e);
				}
				
				Experiment.GoStateInitialised();
			}
		}
		
		#endregion

		/// <summary>
		/// The same rule for every option: resuming is offered only once the device interfaces have
		/// been recreated.
		/// </summary>
		public override bool IsResumeOptionAvailable(ExperimentResumeOption restartOption)
		{
			return IsDeviceInterfacesRecreated;
		}
	}
}
