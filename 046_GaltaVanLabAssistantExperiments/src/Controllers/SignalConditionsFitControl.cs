/*
 * Shows a linear-fit summary and the stability conditions for the currently shown signals, and
 * lets the user edit or enable those conditions. Init supplies the data providers, and
 * OnShow/OnHide attach and detach event handlers and start and stop a one-second timer. Provider
 * events, checkbox value changes and timer ticks all lead to UpdateControls or UpdateFit, which
 * read the shared fields signalConditions, maxWaitDuration and the unit fields. Fit values and
 * condition thresholds are filled in only while the control is shown, and only when exactly one
 * signal is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using SignalFit = GaltaVan.LabAssistant.Devices.SignalFitHelper.SignalFit;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public class SignalConditionsFitControl : UserControl, IDisplayStateListener
	{
		private Label singleSignalMsgLabel;
		private Button modifyConditionsButton;
		private Label label41;
		private SubscriberEdit currentSignal;
		private Label currentSignalLabel;
		private FormattedEdit stdDevEdit;
		private Label stdDevLabel;
		private FormattedEdit slopeEdit;
		private Label slopeLabel;
		private Label conditionLabel;
		private Label currentLabel;
		private Label stdDevCondition;
		private Label slopeCondition;
		private System.ComponentModel.IContainer components;
		private GroupBox fitGroup;
		private Timer timer;
		private ISignalConditionsDataProvider signalConditionsData;
		private IShowSignalsProvider showSignalsProvider;
		private ISignalConditionsProvider signalConditionsProvider;

		public event EventHandler CurrentFitChanged;

		public SignalConditionsFitControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// The designer positions are saved before UpdateControls can move these controls, so
			// that restoring a non-empty checkbox text later puts them back where they started.
			orgEnableConditionsTop = enableConditionsCheckBox.Top;
			orgModifyButtonTop = modifyConditionsButton.Top;
			UpdateControls();
		}

		string GetUnit( DataSet dataset, string path )
		{
			// A missing path or a value that is not a ReadOnlyFloatValue gives null, and Init then
			// leaves the edit's unit and the stored unit unchanged.
			ReadOnlyFloatValue value = dataset.getValueWeak(path) as ReadOnlyFloatValue;
			if ( value == null )
				return null;
			else
				return value.Unit;
		}


		public void Init( ISignalConditionsDataProvider signalConditionsData,
			ISignalConditionsProvider signalConditionsProvider, IShowSignalsProvider showSignalsProvider )
		{
			this.signalConditionsData = signalConditionsData;
			this.showSignalsProvider = showSignalsProvider;
			this.signalConditionsProvider = signalConditionsProvider;

			// With no data provider, the units and conditions stay unset and the control shows
			// only its layout.
			if ( signalConditionsData != null )
			{
				DataSet dataset = signalConditionsData.GetSignalConditionsData() as DataSet;
				string unit = GetUnit(dataset, "slopeLess");
				if (unit != null)
				{
					slopeEdit.ValueUnit = unit;
					this.slopeUnit = Unit.Create(unit);
				}
				unit = GetUnit(dataset, "stdDevLess");

				if (unit != null)
				{
					stdDevEdit.ValueUnit = unit;
					this.stdDevUnit = Unit.Create(unit);
				}

				// Init can run after OnShow has already set shown; in that case the subscriptions
				// and first reads that OnShow would make are done here, so that updates still
				// reach the control.
				if (shown)
				{
					showSignalsProvider.ShowSignalsChanged += new EventHandler(showSignalsProvider_ShowSignalsChanged);
					this.signalConditionsData.SignalConditionsChanged.AddMainThread(new EventHandler(SignalConditionsChanged));
					signalConditions = signalConditionsData.GetSignalConditions(showSignalsProvider.GetShowSignals());
					maxWaitDuration = signalConditionsData.GetMaxWaitDuration();
					UpdateControls();
				}
			}
		}


		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BooleanValue EnableSignalConditionsValue
		{
			get {
				return (BooleanValue) enableConditionsCheckBox.GetDataSetValue(false);
			}

			// While shown, the handler is detached from the previous bound value, and it is
			// attached to the new value only if the new value differs and is not null.
			set {
				Value orgValue = enableConditionsCheckBox.GetDataSetValue(false);

				if ( shown && orgValue != null )
				{
					orgValue.ValueChanged.Remove( new ValueChangedEventHandler(enableConditions_ValueChanged) );
				}

				if ( orgValue != value )
				{
					orgValue = value;
					enableConditionsCheckBox.SetDataSetValue(value);

					if ( shown && orgValue != null )
					{
						orgValue.ValueChanged.AddMainThread( new ValueChangedEventHandler(enableConditions_ValueChanged) );
					}
				}
			}
		}

			
		[System.ComponentModel.DefaultValue("")]
		public String EnableSignalConditionsText
		{
			get { return enableConditionsCheckBox.Text;  }
			set
			{
				// The checkbox text decides whether the checkbox is visible at all, so any change
				// to it triggers a layout refresh.
				if ( value != enableConditionsCheckBox.Text )
				{
					enableConditionsCheckBox.Text = value;
					UpdateControls();
				}
			}
		}

		void IDisplayStateListener.OnShow()
		{
			// The shown guard pairs this with OnHide, so repeated show calls do not attach the
			// same handlers twice.
			if ( ! shown )
			{
				shown = true;
				if ( showSignalsProvider != null )
					showSignalsProvider.ShowSignalsChanged += new EventHandler(showSignalsProvider_ShowSignalsChanged);

				if ( signalConditionsData != null )
				{
					signalConditionsData.SignalConditionsChanged.AddMainThread(new EventHandler(SignalConditionsChanged));
					if ( showSignalsProvider != null )
						signalConditions = signalConditionsData.GetSignalConditions(showSignalsProvider.GetShowSignals());
					maxWaitDuration = signalConditionsData.GetMaxWaitDuration();
				}

				Value enableSignalConditionsValue = enableConditionsCheckBox.GetDataSetValue(false);
				if ( enableSignalConditionsValue != null )
					enableSignalConditionsValue.ValueChanged.AddMainThread( new ValueChangedEventHandler(enableConditions_ValueChanged) );

				UpdateControls();
				// The timer is enabled only while the control is shown and ticks every 1000 ms to
				// refresh the fit.
				timer.Enabled = true;
			}
		}

		void IDisplayStateListener.OnHide()
		{
			if ( shown )
			{
				if ( showSignalsProvider != null )
					showSignalsProvider.ShowSignalsChanged -= new EventHandler(showSignalsProvider_ShowSignalsChanged);
				if ( signalConditionsData != null )
					signalConditionsData.SignalConditionsChanged.Remove(new EventHandler(SignalConditionsChanged));

				Value enableSignalConditionsValue = enableConditionsCheckBox.GetDataSetValue(false);
				if ( enableSignalConditionsValue != null )
					enableSignalConditionsValue.ValueChanged.Remove(
						new ValueChangedEventHandler(enableConditions_ValueChanged) );

				// The flag is cleared after the handlers are detached, which also makes UpdateFit
				// do nothing until the next OnShow.
				shown = false;
				timer.Enabled = false;
			}
		}

		void showSignalsProvider_ShowSignalsChanged(object source, EventArgs e)
		{
			if ( signalConditionsData != null )
				signalConditions = signalConditionsData.GetSignalConditions(showSignalsProvider.GetShowSignals());
			UpdateControls();
		}

		/// <summary>
		/// Unlike showSignalsProvider_ShowSignalsChanged, this handler also rereads the maximum
		/// wait duration, since the conditions themselves changed.
		/// </summary>
		void SignalConditionsChanged(Object source, EventArgs e)
		{
			signalConditions = signalConditionsData.GetSignalConditions(showSignalsProvider.GetShowSignals());
			maxWaitDuration = signalConditionsData.GetMaxWaitDuration();
			UpdateControls();
		}

		protected virtual void OnCurrentFitChanged( EventArgs e )
		{
			if ( CurrentFitChanged != null )
				CurrentFitChanged(this, e);
		}


		#region Variables

		#region Private variables used for showing the fit statistics

		/// <summary>
		/// Set between OnShow and OnHide, and used to decide when to subscribe, unsubscribe and
		/// refresh.
		/// </summary>
		bool shown;
		/// <summary>
		/// Holds the fit of the single shown signal, or null when there is none or when several
		/// signals are shown.
		/// </summary>
		private SignalFit currentFit;
		Unit wantedSlopeUnit;
		Unit slopeUnit;
		Unit wantedStdDevUnit;
		Unit stdDevUnit;

		#endregion

		#region Private variables used for showing the signal conditions

		SignalConditionsSettings signalConditions;
		private DoubleEx maxWaitDuration;
		private FormattedEdit maxWaitEdit;
		private SubscriberCheckbox enableConditionsCheckBox;
		private int orgEnableConditionsTop;
		private int orgModifyButtonTop;

		#endregion


		#endregion

		#region Public properties
		public SignalFit CurrentFit
		{
			get {
				return currentFit;
			}
		}

		public string WantedSlopeUnit
		{
			get	
			{
				// Returns an empty string when no wanted unit has been set.
				if ( wantedSlopeUnit != null )
					return wantedSlopeUnit.GetSymbolString(true);
				else
					return "";
			}

			set
			{
				slopeEdit.WantedUnit = value;
				wantedSlopeUnit = Unit.Create(value);
				UpdateFit();
			}
		}

		[Browsable(false)]
		public string SlopeUnit
		{
			get
			{
				if ( slopeUnit == null )
					return "";
				else
					return slopeUnit.GetSymbolString(true);
			}
		}

		public string WantedStdDevUnit
		{
			get 
			{
				if ( wantedStdDevUnit == null )
					return "";
				else
					return wantedStdDevUnit.GetSymbolString(true);
			}
			set
			{
				stdDevEdit.WantedUnit = value;
				wantedStdDevUnit = Unit.Create(value);
				UpdateFit();
			}
		}

		[Browsable(false)]
		public string StdDevUnit
		{
			get
			{
				if ( stdDevUnit == null )
					return "";
				else
					return stdDevUnit.GetSymbolString(true);
			}
		}

		#endregion

		#region Private methods
		
		#region Common

		/// <summary>
		/// Recomputes layout, titles, the wait time and the single-signal display, then calls
		/// UpdateFit for the fit values and thresholds.
		/// </summary>
		void UpdateControls()
		{
			bool enabled = true;
			BooleanValue enableValue = (BooleanValue)enableConditionsCheckBox.GetDataSetValue(false);
			// Only an explicit false disables the button, so an unbound value or a null
			// (indeterminate) state counts as enabled.
			if ( enableValue != null && enableValue.Get() != null && ! enableValue.Get().booleanValue() )
				enabled = false;


			// With an empty text the checkbox is hidden and the button moves up into its slot, so
			// no gap is left.
			if ( enableConditionsCheckBox.Text.Length > 0 )
			{
				enableConditionsCheckBox.Top = orgEnableConditionsTop;
				modifyConditionsButton.Top = orgModifyButtonTop;
				enableConditionsCheckBox.Visible = true;
			}
			else
			{
				enableConditionsCheckBox.Visible = false;
				modifyConditionsButton.Top = orgEnableConditionsTop;
			}

			modifyConditionsButton.Enabled = enabled;

			if ( showSignalsProvider != null && signalConditionsData != null )
			{
				int[] showSignals = showSignalsProvider.GetShowSignals();

				bool oneSignal = showSignals.Length == 1;

				DoubleEx fitWindow = DoubleEx.Undefined;
				if ( signalConditions != null )
					fitWindow = signalConditions.FitWindowLength;
				// An undefined window gives the plain title. Otherwise the window length is
				// formatted as hours, minutes and seconds and replaces the designer's title text.
				if ( ! fitWindow.Valid )
				{
					fitGroup.Text = "Linear fit";
				}
				else
				{
					string timespan =
						NumberConvert.DoubleToString( fitWindow.Value, "## hh ## mm ## ss");
					fitGroup.Text = "Linear fit of the last " + timespan;
				}

				if ( maxWaitDuration.Valid )
					maxWaitEdit.Value = maxWaitDuration.Value;
				else
					maxWaitEdit.Undefined = true;

				UpdateFit();

				if( oneSignal )
				{
					currentSignal.SetDataSetValue( signalConditionsData.GetCurrentSignal( showSignals[0]) );
				}

				currentSignalLabel.Visible = oneSignal;
				currentSignal.Visible = oneSignal;
				singleSignalMsgLabel.Visible = ! oneSignal;
			}
		}

		/// <summary>
		/// Conditions are shown as "(&lt; value unit)" next to the current slope and standard
		/// deviation.
		/// </summary>
		void UpdateFit()
		{
			if ( shown && signalConditionsData != null && showSignalsProvider != null)
			{
				bool enabled = true;
				BooleanValue enableValue = (BooleanValue)enableConditionsCheckBox.GetDataSetValue(false);
				if ( enableValue != null && enableValue.Get() != null && ! enableValue.Get().booleanValue() )
					enabled = false;

				int[] showSignals = showSignalsProvider.GetShowSignals();

				// CurrentFitChanged fires on every refresh that finds a fit, so once per timer
				// tick while one is available, but only once when the fit goes from non-null to
				// null.
				if ( showSignals.Length == 1 )
				{
					SignalFit fit = signalConditionsData.GetSignalFit(showSignals[0]);
					if ( fit != null )
					{
						slopeEdit.Value = fit.getSlope();
						stdDevEdit.Value = fit.getStdDev();
						currentFit = fit;
						OnCurrentFitChanged(EventArgs.Empty);
					}
					else
					{
						slopeEdit.Undefined = true;
						stdDevEdit.Undefined = true;
						if ( currentFit != null )
						{
							currentFit = null;
							OnCurrentFitChanged(EventArgs.Empty);
						}
					}
				}
				else
				{
					stdDevEdit.Undefined = true;
					slopeEdit.Undefined = true;

					if ( currentFit != null )
					{
						currentFit = null;
						OnCurrentFitChanged(EventArgs.Empty);
					}

				}
				// okSlope is defined only when every shown signal maps to the same threshold. For
				// example, with three signals where signal 0 has met its initial condition,
				// okSlope becomes MaxSlope. If signal 1 has not, it needs InitialMaxSlope; when
				// that differs from MaxSlope, okSlope becomes undefined and stays undefined. No
				// shown signals leaves it undefined, so the text is blank.
				DoubleEx okSlope = DoubleEx.Undefined;
				if ( enabled && signalConditions != null  )
				{
					bool[] okSlopeConditions = signalConditionsData.GetInitialSlopeConditionMet(showSignals);
					for ( int i = 0; i < showSignals.Length; i++ )
					{
						// A null result array treats every signal as not having met its initial
						// condition, so each signal uses InitialMaxSlope.
						if ( okSlopeConditions != null && okSlopeConditions[i] )
						{
							if ( i == 0 )
								okSlope = signalConditions.MaxSlope;
							else if ( okSlope.Valid && okSlope != signalConditions.MaxSlope )
								okSlope = DoubleEx.Undefined;
						}
						else
						{
							if ( i == 0 )
								okSlope = signalConditions.InitialMaxSlope;
							else if ( okSlope.Valid && okSlope != signalConditions.InitialMaxSlope )
								okSlope = DoubleEx.Undefined;
						}
					}
				}

				if ( okSlope.Valid )
				{
					// The data unit is converted to the wanted unit when both are known. Otherwise
					// whichever one exists is used unscaled. For example, a conversion multiplier
					// of 1000 turns a threshold of 0.01 into 10.00 in the wanted unit.
					Unit unit = null;
					double multiplier = 1;
					if ( slopeUnit != null )
					{
						if ( wantedSlopeUnit != null )
						{
							Unit.Conversion conv = slopeUnit.WantUnit( wantedSlopeUnit );
							unit = conv.unit;
							multiplier = conv.multiplier;
						}
						else
							unit = slopeUnit;
					}
					else
						unit = wantedSlopeUnit;

					// Without any unit, the number is written in the "0.00e" format with no
					// symbol.
					if ( unit != null )
						slopeCondition.Text = "(< " + NumberConvert.DoubleToString(okSlope.Value*multiplier, "0.00 p") + unit.GetSymbolString(false) + ")";
					else
						slopeCondition.Text = "(< " + NumberConvert.DoubleToString(okSlope.Value*multiplier, "0.00e") + ")";

				}
				else
					slopeCondition.Text = "";

				// The standard-deviation threshold is a single value for all signals, so no
				// per-signal agreement check is needed here.
				DoubleEx maxStdDev = DoubleEx.Undefined;
				if ( enabled && signalConditions != null  )
					maxStdDev = signalConditions.MaxStdDeviation;

				if ( maxStdDev.Valid )
				{
					Unit unit = null;
					double multiplier = 1;
					if ( stdDevUnit != null )
					{
						if ( wantedStdDevUnit != null )
						{
							Unit.Conversion conv = stdDevUnit.WantUnit( wantedStdDevUnit );
							unit = conv.unit;
							multiplier = conv.multiplier;
						}
						else
							unit = stdDevUnit;
					}
					else
						unit = wantedStdDevUnit;

					if ( unit != null )
						stdDevCondition.Text = "(< " + NumberConvert.DoubleToString(maxStdDev.Value*multiplier, "0.00 p") + unit.GetSymbolString(false) + ")";
					else
						stdDevCondition.Text = "(< " + NumberConvert.DoubleToString(maxStdDev.Value*multiplier, "0.00e") + ")";
				}
				else
					stdDevCondition.Text = "";
			}

		}

		#endregion

		#endregion

		#region UI stuff

		#region Designer handled methods
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.singleSignalMsgLabel = new System.Windows.Forms.Label();
			this.modifyConditionsButton = new System.Windows.Forms.Button();
			this.maxWaitEdit = new FormattedEdit();
			this.label41 = new System.Windows.Forms.Label();
			this.currentSignal = new SubscriberEdit();
			this.currentSignalLabel = new System.Windows.Forms.Label();
			this.fitGroup = new System.Windows.Forms.GroupBox();
			this.stdDevCondition = new System.Windows.Forms.Label();
			this.conditionLabel = new System.Windows.Forms.Label();
			this.currentLabel = new System.Windows.Forms.Label();
			this.slopeCondition = new System.Windows.Forms.Label();
			this.stdDevEdit = new FormattedEdit();
			this.stdDevLabel = new System.Windows.Forms.Label();
			this.slopeEdit = new FormattedEdit();
			this.slopeLabel = new System.Windows.Forms.Label();
			this.timer = new System.Windows.Forms.Timer(components);
			this.enableConditionsCheckBox = new SubscriberCheckbox();
			this.fitGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// singleSignalMsgLabel
			// 
			this.singleSignalMsgLabel.Location = new System.Drawing.Point(12, 4);
			this.singleSignalMsgLabel.Name = "singleSignalMsgLabel";
			this.singleSignalMsgLabel.Size = new System.Drawing.Size(298, 14);
			this.singleSignalMsgLabel.TabIndex = 0;
			this.singleSignalMsgLabel.Text = "Select a single signal to view the current signal";
			this.singleSignalMsgLabel.Visible = false;
			// 
			// modifyConditionsButton
			// 
			this.modifyConditionsButton.Location = new System.Drawing.Point(10, 200);
			this.modifyConditionsButton.Name = "modifyConditionsButton";
			this.modifyConditionsButton.Size = new System.Drawing.Size(152, 23);
			this.modifyConditionsButton.TabIndex = 7;
			this.modifyConditionsButton.Text = "Modify signal conditions...";
			this.modifyConditionsButton.Click += new System.EventHandler(this.modifyConditionsButton_Click);
			// 
			// maxWaitEdit
			// 
			this.maxWaitEdit.AllowFocus = false;
			this.maxWaitEdit.EditColor = System.Drawing.SystemColors.Control;
			this.maxWaitEdit.Format = "# h # m # s";
			this.maxWaitEdit.Location = new System.Drawing.Point(220, 138);
			this.maxWaitEdit.Name = "maxWaitEdit";
			this.maxWaitEdit.ParsePrefix = false;
			this.maxWaitEdit.ParseRelativeTime = true;
			this.maxWaitEdit.ReadOnly = true;
			this.maxWaitEdit.Size = new System.Drawing.Size(78, 20);
			this.maxWaitEdit.TabIndex = 5;
			this.maxWaitEdit.Undefined = false;
			// 
			// label41
			// 
			this.label41.Location = new System.Drawing.Point(10, 140);
			this.label41.Name = "label41";
			this.label41.Size = new System.Drawing.Size(208, 23);
			this.label41.TabIndex = 4;
			this.label41.Text = "Maximum time to wait for signal stability:";
			// 
			// currentSignal
			// 
			this.currentSignal.AllowFocus = false;
			this.currentSignal.EditColor = System.Drawing.SystemColors.Info;
			this.currentSignal.DataSetKey = null;
			this.currentSignal.Format = "0000##.";
			this.currentSignal.Location = new System.Drawing.Point(122, 0);
			this.currentSignal.Name = "currentSignal";
			this.currentSignal.ReadOnly = true;
			this.currentSignal.Size = new System.Drawing.Size(60, 20);
			this.currentSignal.Subscribe = true;
			this.currentSignal.TabIndex = 2;
			this.currentSignal.TabStop = false;
			this.currentSignal.UsePrefix = true;
			// 
			// currentSignalLabel
			// 
			this.currentSignalLabel.Location = new System.Drawing.Point(10, 4);
			this.currentSignalLabel.Name = "currentSignalLabel";
			this.currentSignalLabel.Size = new System.Drawing.Size(84, 14);
			this.currentSignalLabel.TabIndex = 1;
			this.currentSignalLabel.Text = "Current signal:";
			// 
			// fitGroup
			// 
			this.fitGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.stdDevCondition,
																				   this.conditionLabel,
																				   this.currentLabel,
																				   this.slopeCondition,
																				   this.stdDevEdit,
																				   this.stdDevLabel,
																				   this.slopeEdit,
																				   this.slopeLabel});
			this.fitGroup.Location = new System.Drawing.Point(0, 30);
			this.fitGroup.Name = "fitGroup";
			this.fitGroup.Size = new System.Drawing.Size(360, 104);
			this.fitGroup.TabIndex = 3;
			this.fitGroup.TabStop = false;
			this.fitGroup.Text = "Linear fit over the last 15 minutes (select a single signal to view the results o" +
				"f the fit)";
			// 
			// stdDevCondition
			// 
			this.stdDevCondition.Location = new System.Drawing.Point(224, 70);
			this.stdDevCondition.Name = "stdDevCondition";
			this.stdDevCondition.Size = new System.Drawing.Size(108, 14);
			this.stdDevCondition.TabIndex = 7;
			this.stdDevCondition.Text = "(< 1 nW)";
			// 
			// conditionLabel
			// 
			this.conditionLabel.Location = new System.Drawing.Point(224, 22);
			this.conditionLabel.Name = "conditionLabel";
			this.conditionLabel.Size = new System.Drawing.Size(66, 12);
			this.conditionLabel.TabIndex = 1;
			this.conditionLabel.Text = "Condition:";
			// 
			// currentLabel
			// 
			this.currentLabel.Location = new System.Drawing.Point(124, 22);
			this.currentLabel.Name = "currentLabel";
			this.currentLabel.Size = new System.Drawing.Size(50, 12);
			this.currentLabel.TabIndex = 0;
			this.currentLabel.Text = "Current:";
			// 
			// slopeCondition
			// 
			this.slopeCondition.Location = new System.Drawing.Point(224, 46);
			this.slopeCondition.Name = "slopeCondition";
			this.slopeCondition.Size = new System.Drawing.Size(114, 23);
			this.slopeCondition.TabIndex = 4;
			this.slopeCondition.Text = "(< 10 nW/h)";
			// 
			// stdDevEdit
			// 
			this.stdDevEdit.AllowFocus = false;
			this.stdDevEdit.EditColor = System.Drawing.SystemColors.Control;
			this.stdDevEdit.Format = "#.###";
			this.stdDevEdit.Location = new System.Drawing.Point(124, 68);
			this.stdDevEdit.Name = "stdDevEdit";
			this.stdDevEdit.ReadOnly = true;
			this.stdDevEdit.Size = new System.Drawing.Size(60, 20);
			this.stdDevEdit.TabIndex = 6;
			this.stdDevEdit.Undefined = false;
			this.stdDevEdit.UsePrefix = true;
			// 
			// stdDevLabel
			// 
			this.stdDevLabel.Location = new System.Drawing.Point(10, 70);
			this.stdDevLabel.Name = "stdDevLabel";
			this.stdDevLabel.Size = new System.Drawing.Size(102, 16);
			this.stdDevLabel.TabIndex = 5;
			this.stdDevLabel.Text = "Standard deviation:";
			// 
			// slopeEdit
			// 
			this.slopeEdit.AllowFocus = false;
			this.slopeEdit.EditColor = System.Drawing.SystemColors.Control;
			this.slopeEdit.Format = "#.###";
			this.slopeEdit.Location = new System.Drawing.Point(124, 44);
			this.slopeEdit.Name = "slopeEdit";
			this.slopeEdit.ReadOnly = true;
			this.slopeEdit.Size = new System.Drawing.Size(60, 20);
			this.slopeEdit.TabIndex = 3;
			this.slopeEdit.Undefined = false;
			this.slopeEdit.UsePrefix = true;
			// 
			// slopeLabel
			// 
			this.slopeLabel.Location = new System.Drawing.Point(10, 48);
			this.slopeLabel.Name = "slopeLabel";
			this.slopeLabel.Size = new System.Drawing.Size(36, 16);
			this.slopeLabel.TabIndex = 2;
			this.slopeLabel.Text = "Slope:";
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// enableConditionsCheckBox
			// 
			this.enableConditionsCheckBox.DataSetKey = null;
			this.enableConditionsCheckBox.Location = new System.Drawing.Point(12, 168);
			this.enableConditionsCheckBox.Name = "enableConditionsCheckBox";
			this.enableConditionsCheckBox.Size = new System.Drawing.Size(336, 16);
			this.enableConditionsCheckBox.Subscribe = true;
			this.enableConditionsCheckBox.TabIndex = 6;
			this.enableConditionsCheckBox.ThreeState = true;
			this.enableConditionsCheckBox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Bidirectional;
			this.enableConditionsCheckBox.CheckStateChanging += new System.ComponentModel.CancelEventHandler(this.enableConditionsCheckBox_CheckStateChanging);
			// 
			// SignalConditionsFitControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.enableConditionsCheckBox,
																		  this.modifyConditionsButton,
																		  this.maxWaitEdit,
																		  this.label41,
																		  this.currentSignal,
																		  this.currentSignalLabel,
																		  this.fitGroup,
																		  this.singleSignalMsgLabel});
			this.Name = "SignalConditionsFitControl";
			this.Size = new System.Drawing.Size(360, 232);
			this.fitGroup.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
		#endregion

		/// <summary>
		/// The fit values come from the data provider, so they are polled once per second while the
		/// control is shown.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e)
		{
			UpdateFit();
		}


		/// <summary>
		/// Returns true only when the dialog closes with OK. The using block disposes the form
		/// afterwards, and the current wanted units are passed in before the dialog opens.
		/// </summary>
		private bool ModifySignalConditions()
		{
			// signalConditionsData must already be set by Init, because it is dereferenced here
			// without a check.
			using ( EditSignalConditionsForm form = new EditSignalConditionsForm(signalConditionsData.GetSignalConditionsData(), signalConditionsProvider) )
			{
				form.WantedSlopeUnit = WantedSlopeUnit;
				form.WantedStdDevUnit = WantedStdDevUnit;
				return form.ShowDialog() == DialogResult.OK;
			}
		}

		#region Event methods
		/// <summary>
		/// The result is not used here, because condition changes reach the control through
		/// SignalConditionsChanged.
		/// </summary>
		private void modifyConditionsButton_Click(object sender, System.EventArgs e)
		{
			ModifySignalConditions();
		}
		#endregion

		#region enableConditions

		private void enableConditionsCheckBox_CheckStateChanging(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// When the box reports Checked as a change is requested, the conditions dialog opens,
			// and any result other than OK cancels the change.
			if ( enableConditionsCheckBox.Checked && ! ModifySignalConditions() )
				e.Cancel = true;
		}

		/// <summary>
		/// Changes to the bound enable value can toggle the modify button and the threshold texts,
		/// so the whole display is refreshed.
		/// </summary>
		private void enableConditions_ValueChanged(object sender, ValueChangedEventArgs e)
		{
			UpdateControls();
		}

		#endregion
		#endregion
		
	}
}
