/*
 * Drives the screens of a wizard that sets up and runs a non-isothermal ampoule calorimetry
 * experiment: reference experiment, temperature profile, signal stability conditions, baselines,
 * sample insertion and removal, and the run itself. The many run stages share one
 * signal-and-profile page. ShowPage swaps a freshly built signal control into its Signal tab and
 * retitles it. The temperature profile grid and plot are rebuilt from the shared client cache
 * whenever a profile page is shown. Events from that cache (iterator state, profile, reference
 * experiment) push new state into the grid, the plot and the wizard buttons. A timer refreshes the
 * time-left field while the profile is running.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Remoting;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Experiments.Base;
using GaltaVan.LabAssistant.Operation;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.XYStandard;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Reports;
using GaltaVan.LabAssistant.Documents;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule
{
	public class NonIsothermalAmpouleWizardForm : CalorimetricExperimentWizardForm
	{
		/// <summary>
		/// Margin in pixels between the signal tab page edge and the inserted signal control; with
		/// the designer's 854x364 tab this gives bounds (10, 10, 834, 344).
		/// </summary>
		private const int SignalControlBorder = 10;

		#region Constructors and Destructor

		/// <summary>
		/// Looks up the ampoule-specific client cache for the wizard, gives each designer page its
		/// enum Id and subscribes to the cache events that Dispose later removes.
		/// </summary>
		public NonIsothermalAmpouleWizardForm( NonIsothermalAmpouleWizard wizard )
			: base( wizard )
		{
			InitializeComponent();

			// The cache comes from a manager keyed by the wizard and is cast to the ampoule cache
			// type; every later member reads it.
			if ( wizard != null )
				clientCache = (NonIsothermalAmpouleWizardClientCache) ExperimentControllerClientManager.GetClientCache( wizard );

			// These Ids are the values that CurrentPage, ShowPage and the page switches compare
			// against, so each designer page must carry its matching enum value.
			this.welcomePage2.Id = (int) NonIsothermalAmpouleWizardPage.Welcome;
			this.defineReferenceExpPage.Id = (int) NonIsothermalAmpouleWizardPage.DefineReferenceExperiment;
			this.defineProfilePage.Id = (int) NonIsothermalAmpouleWizardPage.DefineTemperatureProfile;
			this.decideAboutBaselinesPage.Id = (int) NonIsothermalAmpouleWizardPage.DecideAboutBaselines;
			this.defineSignalConditionsPage.Id = (int) NonIsothermalAmpouleWizardPage.DefineSignalStabilityConditions;
			this.decideAboutBaselinesPage.Id = (int) NonIsothermalAmpouleWizardPage.DecideAboutBaselines;
			this.donePage.Id = (int) CalorimetricPage.Main_Done;

			// Handlers are built from fresh delegates here and in Dispose; removal still works
			// because delegate equality compares target and method.
			clientCache.IteratorStateChanged += new EventHandler( iterator_StateChanged );
			clientCache.ProfileChanged += new EventHandler( clientCache_ProfileChanged );
		}

		/// <summary>
		/// Releases the profile matrix and detaches from the client cache before the base disposes
		/// the controls, so no cache event reaches a disposed form.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if ( tempProfileMatrix != null )
					tempProfileMatrix.Dispose();
				clientCache.IteratorStateChanged -= new EventHandler( iterator_StateChanged );
				clientCache.ProfileChanged -= new EventHandler( clientCache_ProfileChanged );
				// The reference handler is only attached while the reference page is shown, so it
				// is removed only if it is still set.
				if ( referenceExperimentChangedEventHandler != null )
				{
					clientCache.ReferenceExperimentChanged -= referenceExperimentChangedEventHandler;
					referenceExperimentChangedEventHandler = null;
				}
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region BuildClientCache

		/// <summary>
		/// Rebuilds the profile view from clientCache.Profile: a new matrix is bound to the grid,
		/// the axes are set up, and the plot is cleared and refilled with up to three curves. Those
		/// are the reference temperature (dark gray) when one is loaded, the profile itself, and
		/// the executed temperature (yellow) once the iterator has started or ended. readOnly
		/// decides whether the grid accepts edits.
		/// </summary>
		private void UpdateTemperatureProfile( GridControl grid, PlotControl plot, Label plotLabel, bool readOnly )
		{
			tempProfileMatrix = new TemperatureProfileMatrix( clientCache.Profile );
			tempProfileMatrix.ReadOnly = readOnly;
			// The iterator state lets the matrix reflect progress; iterator_StateChanged keeps it
			// current afterwards.
			tempProfileMatrix.IteratorState = clientCache.IteratorState;

			grid.setMatrix( tempProfileMatrix );

			ScalarAxis xAxis = plot.getDefaultXAxis();
			ScalarAxis yAxis = plot.getDefaultYAxis();

			FontDescr font = new FontDescr( this.Font );

			xAxis.axisTextFont = font;
			xAxis.tickFont = font;
			xAxis.setTypeNUnit( "Time", "s", 8 );
			xAxis.UnitType = AxisUnitType.IntervalType;
			xAxis.setStandardAutoscale( StandardAutoscale.PartialAutoscale );

			yAxis.axisTextFont = font;
			yAxis.tickFont = font;
			yAxis.setTypeNUnit( "Temperature", "°C", 8 );

			// Clearing first keeps repeated calls, one per page visit, from stacking duplicate
			// curves.
			plot.removeAllPlotParts();

			// The reference curve is drawn only when the cache holds a reference temperature
			// table, and only on the time and temperature columns.
			if ( clientCache.ReferenceTemperatureTable != null )
			{
				var pda = new TablePlotDataArray( clientCache.ReferenceTemperatureTable, "time", "temperature" );
				pda.setSubtractTimeOriginX( true );
				XYCurve refTemperatureCurve = new XYCurve( xAxis, yAxis, pda );
				refTemperatureCurve.curveAppearance.curvePen.Color = Color.DarkGray;
				plot.addPlotPart( refTemperatureCurve );
			}

			// Kept in a field so iterator_StateChanged can update the curve's iterator state
			// without rebuilding the plot.
			tempProfilePlotDataArray = new TemperatureProfilePlotDataArray( tempProfileMatrix );
			TemperatureProfilePlotDataArray pda2 = tempProfilePlotDataArray;
			// Tells the profile curve whether a reference experiment is in use, the same flag that
			// makes the grid read-only on the run pages.
			pda2.UsingReferenceExperiment = clientCache.UsingReferenceExperiment;
			XYCurve tempProfileCurve = new XYCurve( xAxis, yAxis, pda2 );
			plot.addPlotPart( tempProfileCurve );

			// Before the run starts there is no executed data, so only the planned profile is
			// shown.
			if ( clientCache.IteratorState.IsStarted || clientCache.IteratorState.IsEnded )
			{
				pda2.IteratorState = clientCache.IteratorState;
				pda2.TemperatureTable = clientCache.Wizard.TemperatureTable;
				if ( pda2.TemperatureTable != null )
				{
					var pda = new TablePlotDataArray( pda2.TemperatureTable, "time", "temperature" );
					// The executed curve's time origin is the iterator start time, so its x values
					// count from the start of the profile.
					pda.TimeOriginX = clientCache.IteratorState.StartTime;
					pda.setSubtractTimeOriginX( true );
					XYCurve executedTemperatureCurve = new XYCurve( xAxis, yAxis, pda );
					executedTemperatureCurve.curveAppearance.curvePen.Color = Color.Yellow;
					plot.addPlotPart( executedTemperatureCurve );
				} else
				{
					// A started or ended run with no temperature table is only logged; the plot
					// still shows the profile curve.
					dbgLogger.Error( "pda.TemperatureTable = null" );
				}
			}

			// Resize grid
			int width = grid.Width;
			// The grid shrinks or grows to fit its columns, and the plot and its label move by the
			// same amount. Example: width 416 trimmed to 380 gives widthChange -36, so the plot
			// widens by 36 and shifts 36 to the left.
			grid.trimColumnHeaders();
			grid.trim();
			int widthChange = grid.Width - width;
			plot.Width -= widthChange;
			plot.Left += widthChange;
			plotLabel.Left += widthChange;
		}

		/// <summary>
		/// Lays out and enables the stability page from WizardSettings read under a read lock. It
		/// runs on page entry and whenever either want-stability checkbox changes.
		/// </summary>
		private void UpdateSignalStability()
		{
			using ( GaltaVan.DataSets.AcquiredLock iLock = WizardSettings.Lock( LockType.READ ) )
			{
				bool wantInitialBaseline = WizardSettings.getRawBoolean( "initialBaseline.wantBaseline" );
				bool baselineWithSample = WizardSettings.getRawBoolean( "initialBaseline.collectWithSample" );

				// With an initial baseline collected with the sample, the initial stability panel
				// is hidden and the intermediate panel moves up into its place; otherwise the
				// initial panel shows and the intermediate panel sits just below it.
				if ( wantInitialBaseline && baselineWithSample )
				{
					// initialStabilityVisible makes the panels move only when visibility actually
					// flips, so repeated calls do not shift them again.
					if ( initialStabilityVisible )
					{
						initialStabilityPanel.Visible = false;
						initialStabilityVisible = false;

						intermediateStabilityPanel.Top = this.initialStabilityPanel.Top;
					}
				} else
				{
					if ( !initialStabilityVisible )
					{
						initialStabilityPanel.Visible = true;
						initialStabilityVisible = true;

						intermediateStabilityPanel.Top = initialStabilityPanel.Bottom;
					}
				}

				// The condition controls stay visible but are enabled only while their want flag
				// in the settings is true.
				UIUtil.setEnabledRecursive( this.initialSignalStabilityControl, WizardSettings.getRawBoolean( "wantInitialStability" ) );
				UIUtil.setEnabledRecursive( this.intermediateSignalStabilityControl, WizardSettings.getRawBoolean( "wantIntermediateStability" ) );

				// Both stability controls share the wizard's common device provider, the same one
				// the baseline selectors get.
				ISignalConditionsProvider signalConditionsProvider = clientCache.Wizard.CommonDeviceSignalConditionsProvider;

				initialSignalStabilityControl.SignalConditionsProvider = signalConditionsProvider;
				intermediateSignalStabilityControl.SignalConditionsProvider = signalConditionsProvider;
			}
		}


		#endregion

		#region ShowPage

		/// <summary>
		/// Shared setup for every run stage that uses signalAndProfilePage. It replaces the
		/// previous signal control, sets the title and time label, shows the current temperature,
		/// rebuilds the profile view and starts the timer.
		/// </summary>
		private void InitSignalAndProfilePage( Control signalControl, string title, string timeLabelText )
		{
			signalAndProfileLabel.Text = title;

			// The page owns only one signal control at a time; the old one is disposed before the
			// new one is added to the tab.
			if ( currentSignalControl != null )
				currentSignalControl.Dispose();

			// Add and initiate signal control in the signal tab
			signalControl.Bounds = new Rectangle( SignalControlBorder, SignalControlBorder, signalTabPage.Width - 2 * SignalControlBorder, signalTabPage.Height - 2 * SignalControlBorder );
			// Anchoring on all four sides after inset placement keeps the SignalControlBorder
			// margin when the tab is resized.
			signalControl.Dock = DockStyle.None;
			signalControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			signalTabPage.Controls.Add( signalControl );

			// With no label text, the label keeps its previous text and the time edit shows as
			// undefined instead.
			if ( timeLabelText != null )
			{
				timeLabel.Text = timeLabelText;
			} else
			{
				timeEdit.Undefined = true;
			}


			currentSignalControl = signalControl;

			signalAndProfileCurrTempEdit.SetDataSetValue( clientCache.CurrentTempValue );

			// The run pages show the profile read-only when a reference experiment is in use, and
			// editable otherwise.
			UpdateTemperatureProfile( signalAndProfileGrid, signalAndProfilePlot, signalAndProfilePlotLabel, clientCache.UsingReferenceExperiment );

			// ShowPage stops the timer first, so it ticks only after a stage set up through here;
			// UpdateTime runs at once so the field is filled before the first 500 ms tick.
			timer.Start();
			UpdateTime();
		}

		/// <summary>
		/// Shows the time left of the isothermal hold while the profile runs; the wait and baseline
		/// controls keep the time edit up to date themselves.
		/// </summary>
		private void UpdateTime()
		{
			if ( !( currentSignalControl is ShowSignalsControl ) )
				return;
			// An invalid DoubleEx (no isothermal time known) shows as undefined instead of a
			// number.
			DoubleEx timeLeft = clientCache.Wizard.GetIsothermalTimeLeft();
			if ( timeLeft.Valid )
				timeEdit.Value = timeLeft.Value;
			else
				timeEdit.Undefined = true;
		}

		/// <summary>
		/// Sets up the shared page while the thermostat moves to the profile's initial temperature.
		/// Nothing is set up when that temperature is invalid.
		/// </summary>
		private void InitSettingInitialPage()
		{
			DoubleEx initialTemperature = clientCache.Profile.InitialTemperature;
			if ( initialTemperature.Valid )
			{
				string title = string.Format( LabAssistantResources.GetDefaultString( "niaw_SettingInitialTemperature" ), initialTemperature.Value );
				InitSignalAndProfilePage( new ShowSignalsControl( clientCache, clientCache.StabilityShowSignalsState ), title, LabAssistantResources.GetDefaultString( "estimatedTimeLeft" ) );
			}
		}

		private void InitRunningPage()
		{
			// The iterator's CurrentIndex selects the profile entry being run, so it must be a
			// valid index into Entries.
			TemperatureProfileEntry entry = clientCache.Profile.Entries[clientCache.IteratorState.CurrentIndex];

			string title;
			string timeLabelText;
			// Isothermal phases get a fixed "time left"; scanning phases get an estimate and are
			// titled with the entry's target temperature.
			if ( clientCache.IteratorState.CurrentPhase == TemperatureProfilePhase.Isothermal )
			{
				double isoTemperature;
				if ( entry.UseInitialTemperature )
					isoTemperature = ( (IReadTargetTemperatureInterface) clientCache.ThermostatInterface ).getTargetTemperature();
				else
					isoTemperature = entry.Temperature;

				title = string.Format( LabAssistantResources.GetDefaultString( "niaw_RunningAtTemperature" ), isoTemperature );
				timeLabelText = LabAssistantResources.GetDefaultString( "timeLeft" );
			} else
			{
				title = string.Format( LabAssistantResources.GetDefaultString( "niaw_ScanningToTemperature" ), entry.Temperature );
				timeLabelText = LabAssistantResources.GetDefaultString( "estimatedTimeLeft" );
			}


			InitSignalAndProfilePage( new ShowSignalsControl( clientCache, clientCache.MainShowSignalsState ), title, timeLabelText );
		}

		/// <summary>
		/// Retitles the running page on wizard state changes without replacing its signal control
		/// or rebuilding the plot. Unlike InitRunningPage, the isothermal title uses the cache's
		/// current target temperature.
		/// </summary>
		private void UpdateRunningPage()
		{
			TemperatureProfileEntry entry = clientCache.Profile.Entries[clientCache.IteratorState.CurrentIndex];

			string title;
			string timeLabelText;
			if ( clientCache.IteratorState.CurrentPhase == TemperatureProfilePhase.Isothermal )
			{
				DoubleEx temperature = clientCache.CurrentTargetTemperature;
				title = string.Format( LabAssistantResources.GetDefaultString( "niaw_RunningAtTemperature" ), temperature );
				timeLabelText = LabAssistantResources.GetDefaultString( "timeLeft" );
			} else
			{
				title = string.Format( LabAssistantResources.GetDefaultString( "niaw_ScanningToTemperature" ), entry.Temperature );
				timeLabelText = LabAssistantResources.GetDefaultString( "estimatedTimeLeft" );
			}

			timeLabel.Text = timeLabelText;
			signalAndProfileLabel.Text = title;
		}

		/// <summary>
		/// Gives the baseline selectors the common signal conditions provider and shows the
		/// intermediate selector only when the profile has more than two complete entries (2 hides
		/// it, 3 shows it).
		/// </summary>
		private void InitDecideOnBaselinesPage()
		{
			ISignalConditionsProvider signalConditionsProvider = clientCache.Wizard.CommonDeviceSignalConditionsProvider;

			initialBaselineSelectControl.SignalConditionsProvider = signalConditionsProvider;
			finalBaselineSelectControl.SignalConditionsProvider = signalConditionsProvider;

			if ( clientCache.Profile.Entries.CompleteCount <= 2 )
			{
				this.intermediateBaselineSelectControl.Visible = false;
			} else
			{
				this.intermediateBaselineSelectControl.Visible = true;
			}


		}

		/// <summary>
		/// One page serves both insert and remove: CurrentPage equal to InsertSample gives the
		/// insert text, and any other page gives the remove text. Either way the signals view uses
		/// the stability signal state.
		/// </summary>
		private void InitInsertRemoveSamplePage()
		{
			if ( CurrentPage == (int) NonIsothermalAmpouleWizardPage.InsertSample )
			{
				this.insertRemoveTitle.Text = "Insert sample";
				insertRemoveLabel.Text = "Please lower sample ampoule(s) into measuring position according to standard procedure. When all samples are inserted press Done to continue the experiment.";
			} else
			{
				this.insertRemoveTitle.Text = "Remove sample";
				insertRemoveLabel.Text = "Please remove sample ampoule(s) from the calorimeters and insert the lifters. When all samples are removed press Done to continue the experiment.";
			}

			insertRemoveSignals.Init( clientCache, clientCache.StabilityShowSignalsState );

		}

		/// <summary>
		/// Non-null exactly while subscribed to ReferenceExperimentChanged, which lasts from
		/// entering the reference page until leaving it or Dispose.
		/// </summary>
		private EventHandler referenceExperimentChangedEventHandler;

		private void clientCache_ReferenceExperimentChanged( object source, EventArgs e )
		{
			UpdateReferencePage();
		}

		/// <summary>
		/// Runs after each page selection change to refresh the page-specific content that depends
		/// on the client cache.
		/// </summary>
		private void InitWizardPage()
		{
			switch ( CurrentPage )
			{
				case (int) NonIsothermalAmpouleWizardPage.DefineTemperatureProfile:
					UpdateTemperatureProfile( defineProfileGrid, defineProfilePlot, defineProfilePlotLabel, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.DefineSignalStabilityConditions:
					UpdateSignalStability();
					break;
				case (int) NonIsothermalAmpouleWizardPage.DefineReferenceExperiment:
					UpdateReferencePage();

					// The null check keeps a re-entered reference page from subscribing twice.
					if ( referenceExperimentChangedEventHandler == null )
					{
						referenceExperimentChangedEventHandler = new EventHandler( clientCache_ReferenceExperimentChanged );
						clientCache.ReferenceExperimentChanged += referenceExperimentChangedEventHandler;
					}

					break;
				case (int) NonIsothermalAmpouleWizardPage.DecideAboutBaselines:
				case (int) NonIsothermalAmpouleWizardPage.RunningTemperatureProfile:

					break;
			}
		}

		/// <summary>
		/// Also called from the cache event, so it does nothing unless the reference page is
		/// current. With a reference it shows the read-only profile and the file name (empty if
		/// none); without one it hides the panel.
		/// </summary>
		private void UpdateReferencePage()
		{
			if ( CurrentPage == (int) NonIsothermalAmpouleWizardPage.DefineReferenceExperiment )
			{
				if ( clientCache.UsingReferenceExperiment )
				{
					UpdateTemperatureProfile( referenceProfileGrid, referenceProfileGraph, referenceProfileGraphLabel, true );
					referenceProfilePanel.Visible = true;
					if ( clientCache.ReferenceExperimentFile != null )
						tbRefExperiment.Text = clientCache.ReferenceExperimentFile.Name;
					else
						tbRefExperiment.Text = "";
				} else
				{
					referenceProfilePanel.Visible = false;
					tbRefExperiment.Text = "";
				}
			}
		}

		/// <summary>
		/// Only the running page reacts to wizard state changes.
		/// </summary>
		private void UpdateWizardPage()
		{
			switch ( CurrentPage )
			{
				case (int) NonIsothermalAmpouleWizardPage.RunningTemperatureProfile:
					UpdateRunningPage();
					break;
			}
		}

		/// <summary>
		/// Pushes the new iterator state into the grid matrix and plot curve when they exist, then
		/// refreshes the buttons because NextText depends on the iterator phase.
		/// </summary>
		private void iterator_StateChanged( object source, System.EventArgs e )
		{
			if ( tempProfileMatrix != null )
				tempProfileMatrix.IteratorState = clientCache.IteratorState;

			if ( tempProfilePlotDataArray != null )
				tempProfilePlotDataArray.IteratorState = clientCache.IteratorState;

			UpdateWizardButtons();
		}

		/// <summary>
		/// The base runs first so CurrentPage already refers to the new page when InitWizardPage
		/// switches on it.
		/// </summary>
		protected override void OnSelectedPageChanged( EventArgs e )
		{
			base.OnSelectedPageChanged( e );
			InitWizardPage();
		}

		protected override void OnSelectedPageChanging( SelectedPageChangingEventArgs e )
		{
			base.OnSelectedPageChanging( e );

			// Leaving the shared page disposes its signal control, so the next stage always starts
			// with a fresh one.
			if ( e.OldPage == this.signalAndProfilePage )
			{
				if ( currentSignalControl != null )
				{
					currentSignalControl.Dispose();
					currentSignalControl = null;
				}
			}

			// OldPage can be null on the first selection; leaving the reference page detaches its
			// handler.
			if ( e.OldPage != null && e.OldPage.Id == (int) NonIsothermalAmpouleWizardPage.DefineReferenceExperiment )
			{
				if ( referenceExperimentChangedEventHandler != null )
				{
					clientCache.ReferenceExperimentChanged -= referenceExperimentChangedEventHandler;
					referenceExperimentChangedEventHandler = null;
				}
			}
		}


		protected override void OnWizardStateChanged( EventArgs e )
		{
			base.OnWizardStateChanged( e );
			UpdateWizardPage();
		}

		/// <summary>
		/// Unless an initial baseline is collected without the sample, the user may already have
		/// lowered the sample, so the page shows a checkbox bound to the "sampleLowered" setting.
		/// Otherwise the text asks that no ampoules be inserted and the checkbox value stays null.
		/// The intro text is RTF markup.
		/// </summary>
		protected override Control CreateAboutToStartPage()
		{
			BooleanValue sampleLowered = null;
			string introText;
			if ( !WizardSettings.getRawBoolean( "initialBaseline.wantBaseline" ) || WizardSettings.getRawBoolean( "initialBaseline.collectWithSample" ) )
			{
				introText = "You have entered all the necessary information to start the experiment. Before pressing {\\i Start} make sure that you perform the following:\\par\\par \\li200\\bullet Prepare the sample(s)\\par\\pard\\par {\\b NOTE!} When pressing {\\i Start} the thermostat temperature will change to the initial temperature, and thus affecting all the calorimeters in the thermostat.\\par If you have already lowered the sample(s) into measuring position, please indicate that using the checkbox below.";
				sampleLowered = WizardSettings.getValue( "sampleLowered" ) as BooleanValue;
			} else
			{
				introText = "You have entered all the necessary information to start the experiment. Before pressing {\\i Start} make sure that no sampleampoules are inserted.";
			}

			return new AboutToStartPage( introText, sampleLowered );
		}

		/// <summary>
		/// Default initialization of pages. Validates the page and updates the wizard state.
		/// </summary>
		/// <param name="id">Identifier of the page to show. The identifier is set in the corresponding page's Id property.</param>
		/// <param name="direction">The direction of the wizard.</param>
		public override void ShowPage( int id, WizardDirection direction )
		{
			// Stopped on every page change; only stages set up through InitSignalAndProfilePage
			// start it again.
			timer.Stop();

			NonIsothermalAmpouleWizard wizard = clientCache.Wizard;
			switch ( id )
			{
				case (int) NonIsothermalAmpouleWizardPage.DefineTemperatureProfile:

					// The grid's height reaches down to the coax checkbox when it is visible, and
					// to the bottom of the plot when it is hidden.
					if ( wizard.CanCoaxCalorimeters )
					{
						this.coaxCalorimetersCheckbox.Visible = true;
						this.defineProfileGrid.Height = this.coaxCalorimetersCheckbox.Top - this.defineProfileGrid.Top;
					}
					else
					{
						this.coaxCalorimetersCheckbox.Visible = false;
						this.defineProfileGrid.Height = this.defineProfilePlot.Bottom - this.defineProfileGrid.Top;
					}

					base.ShowPage( id, direction );
					break;
				case (int) NonIsothermalAmpouleWizardPage.SetInitialTemperature:

					InitSettingInitialPage();
					// Most run stages map onto the single signalAndProfilePage after building
					// their own signal control; they pass the page itself and false to the base
					// overload, not an Id.
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.WaitForInitialSignalStability:

					InitSignalAndProfilePage( new WaitForStabilityControl( wizard.SignalConditionsData, wizard.CommonDeviceSignalConditionsProvider, clientCache, timeEdit, clientCache.StabilityShowSignalsState ), LabAssistantResources.GetDefaultString( "niaw_InitialWaitingForSignalStability" ), LabAssistantResources.GetDefaultString( "elapsedTime" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.RunningTemperatureProfile:

					InitRunningPage();
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.DecideAboutBaselines:

					InitDecideOnBaselinesPage();
					base.ShowPage( id, direction );
					break;
				case (int) NonIsothermalAmpouleWizardPage.WaitForFinalSignalStability:

					InitSignalAndProfilePage( new WaitForStabilityControl( wizard.SignalConditionsData, wizard.CommonDeviceSignalConditionsProvider, clientCache, timeEdit, clientCache.StabilityShowSignalsState ), LabAssistantResources.GetDefaultString( "niaw_FinalWaitingForSignalStability" ), LabAssistantResources.GetDefaultString( "elapsedTime" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.ObtainingInitialBaseline:

					// Each baseline stage reads its own duration setting ("initialBaseline",
					// "finalBaseline" or "intermediateBaseline") and casts it to FloatValue.
					InitSignalAndProfilePage( new NonIsoObtainingBaselineControl( wizard.BaselineDataProvider, clientCache, timeEdit, (FloatValue) WizardSettings.getValue( "initialBaseline.baselineDuration" ), clientCache.BaselineShowSignalsState ), LabAssistantResources.GetDefaultString( "niaw_ObtainingInitialBaseline" ), LabAssistantResources.GetDefaultString( "timeLeft" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.ObtainingFinalBaseline:

					InitSignalAndProfilePage( new NonIsoObtainingBaselineControl( wizard.BaselineDataProvider, clientCache, timeEdit, (FloatValue) WizardSettings.getValue( "finalBaseline.baselineDuration" ), clientCache.BaselineShowSignalsState ), LabAssistantResources.GetDefaultString( "niaw_ObtainingFinalBaseline" ), LabAssistantResources.GetDefaultString( "timeLeft" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.ObtainingIntermediateBaseline:

					InitSignalAndProfilePage( new NonIsoObtainingBaselineControl( wizard.BaselineDataProvider, clientCache, timeEdit, (FloatValue) WizardSettings.getValue( "intermediateBaseline.baselineDuration" ), clientCache.BaselineShowSignalsState ), LabAssistantResources.GetDefaultString( "niaw_ObtainingIntermediateBaseline" ), LabAssistantResources.GetDefaultString( "timeLeft" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.InitialSignalstabilityBeforeInitialTemperature:

					InitSignalAndProfilePage( new WaitForStabilityControl( wizard.SignalConditionsData, wizard.CommonDeviceSignalConditionsProvider, clientCache, timeEdit, clientCache.StabilityShowSignalsState ), LabAssistantResources.GetDefaultString( "niaw_InitialWaitingForSignalStabilityBeforeInitialTemperature" ), LabAssistantResources.GetDefaultString( "elapsedTime" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.FinalSignalStabilityBeforeAtTemperature:

					// The title's target temperature is converted to centigrade before formatting.
					string title = string.Format( LabAssistantResources.GetDefaultString( "niaw_FinalWaitingForSignalStabilityBeforeAtTemperature" ), clientCache.CurrentTargetTemperature.ConvertTo( GaltaVan.DataSets.DataSetSettings.StandardUnit.Centigrade ) );
					InitSignalAndProfilePage( new WaitForStabilityControl( wizard.SignalConditionsData, wizard.CommonDeviceSignalConditionsProvider, clientCache, timeEdit, clientCache.StabilityShowSignalsState ), title, LabAssistantResources.GetDefaultString( "elapsedTime" ) );
					base.ShowPage( signalAndProfilePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.InsertSample:

					InitInsertRemoveSamplePage();
					base.ShowPage( this.insertRemoveSamplePage, false );
					break;
				case (int) NonIsothermalAmpouleWizardPage.RemoveSample:

					InitInsertRemoveSamplePage();
					base.ShowPage( this.insertRemoveSamplePage, false );
					break;
				default:
					base.ShowPage( id, direction );
					break;
			}

			// Consecutive run stages reuse this page, so buttons and page-change handling are
			// invoked explicitly after each stage is set up.
			if ( SelectedPage == signalAndProfilePage )
			{
				UpdateWizardButtons();
				OnSelectedPageChanged( EventArgs.Empty );
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Renames the Next button per page: "start" before the run and "done" on the set-initial
		/// and sample pages. On the running page it reads "wait..." until the iterator starts or
		/// while scanning, and "skip" during an isothermal hold.
		/// </summary>
		[Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override string NextText
		{
			get
			{
				switch ( CurrentPage )
				{
					case (int) CalorimetricPage.Main_AboutToStart:
						return LabAssistantResources.GetDefaultString( "start" );
					case (int) NonIsothermalAmpouleWizardPage.RunningTemperatureProfile:

						if ( !clientCache.IteratorState.IsStarted || clientCache.IteratorState.CurrentPhase == TemperatureProfilePhase.Scanning )
							return LabAssistantResources.GetDefaultString( "wait..." );
						return LabAssistantResources.GetDefaultString( "skip" );
					case (int) NonIsothermalAmpouleWizardPage.SetInitialTemperature:
					case (int) NonIsothermalAmpouleWizardPage.InsertSample:
					case (int) NonIsothermalAmpouleWizardPage.RemoveSample:
						return LabAssistantResources.GetDefaultString( "done" );
					default:
						return base.NextText;
				}
			}
		}
		#endregion

		#region Misc. Event Handlers

		/// <summary>
		/// Fires every 500 ms, as set in InitializeComponent, while the timer runs.
		/// </summary>
		private void timer_Tick( object sender, System.EventArgs e )
		{
			UpdateTime();
		}

		/// <summary>
		/// Shared by both want-stability checkboxes, so either change re-runs the stability layout.
		/// </summary>
		private void wantStabilityCheckbox_CheckStateChanged( object sender, EventArgs e )
		{
			UpdateSignalStability();
		}

		private void currentTempEdit_Click( object sender, EventArgs e )
		{

		}

		private void browseReferenceButton_Click( object sender, EventArgs e )
		{
			BrowseReference();
		}

		/// <summary>
		/// Lets the user pick a results document and loads it as the reference. Documents without
		/// "dataSeries.executedProfile" are ignored silently, and a DataSetException while reading
		/// shows a warning. Reading happens under the document's read lock.
		/// </summary>
		private void BrowseReference()
		{
			ResultsDocument refDocument = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument( this,
				new Type[] { typeof( ResultsDocument ) }, "ResultsBrowser" ) as ResultsDocument;

			if ( refDocument != null )
			{
				DataSet refData = refDocument.RootData;
				using ( GaltaVan.DataSets.AcquiredLock iLock = refData.Lock( LockType.READ ) )
				{
					if ( refData.exists( "dataSeries.executedProfile" ) )
					{
						try
						{
							DocumentRootReference rootReference = DocumentRootReference.GetRootReference( refDocument, true );
							DocumentRootValue docRootValue = new DocumentRootValue( rootReference );

							// Executed profile
							TemperatureProfile refProfile = new TemperatureProfile( refData.getValue( "dataSeries.executedProfile" ) );
							// Temperature table
							DataSet exSettings = refData.getDataSet( "controllerData.settings" );
							// The temperature table is found indirectly: the experiment settings
							// hold its key, which is appended to "dataSeries.", so a key "t" reads
							// "dataSeries.t".
							string temperatureTableKey = exSettings.getString( "temperatureTableKey" );
							TableValue refTemperatureTable = ( TableValue ) refData.getValue( "dataSeries." + temperatureTableKey );

							// The wizard gets the document reference, the executed profile, the
							// settings and the temperature table together.
							clientCache.Wizard.SetReferenceExperimentData( docRootValue, refProfile, exSettings, refTemperatureTable );
						} catch ( DataSetException )
						{
							MessageBox.Show( LabAssistantResources.GetDefaultString( "niaw_FailedToBrowseReference" ), LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning );
						}
					}
				}
			}
		}

		#endregion
		#region WinForms Designer

		/// <summary>
		/// Builds every wizard page and its controls; the SetChildIndex calls fix their z-order.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( NonIsothermalAmpouleWizardForm ) );
			this.decideAboutBaselinesPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.intermediateBaselineSelectControl = new BaselineSelectControl();
			this.initialBaselineSelectControl = new BaselineSelectControl();
			this.finalBaselineSelectControl = new BaselineSelectControl();
			this.richTextLabel26 = new GaltaVan.UI.RichTextLabel();
			this.defineProfilePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.coaxCalorimetersCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.defineProfilePlot = new GaltaVan.UI.Plots.PlotControl();
			this.defineProfileGrid = new GaltaVan.UI.GridControl();
			this.defineProfilePlotLabel = new System.Windows.Forms.Label();
			this.richTextLabel27 = new GaltaVan.UI.RichTextLabel();
			this.welcomePage2 = new GaltaVan.LabAssistant.UI.WizardPage();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.label26 = new System.Windows.Forms.Label();
			this.richTextLabel28 = new GaltaVan.UI.RichTextLabel();
			this.obsoleteSettingInitialPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.subscriberEdit8 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit9 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label27 = new System.Windows.Forms.Label();
			this.label28 = new System.Windows.Forms.Label();
			this.label29 = new System.Windows.Forms.Label();
			this.totalTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.titleLabel = new GaltaVan.UI.RichTextLabel();
			this.panel1 = new System.Windows.Forms.Panel();
			this.initialBaselineWaitPlot = new GaltaVan.UI.Plots.PlotControl();
			this.autoStartCheckBox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.autoStartAfterCheckBox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.conditionsGroup = new System.Windows.Forms.GroupBox();
			this.checkBox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.formattedEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.checkBox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.formattedEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.checkBox3 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.formattedEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.formattedEdit6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.checkBox4 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkBox5 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.formattedEdit7 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.signalAndProfilePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.tabControl2 = new System.Windows.Forms.TabControl();
			this.signalTabPage = new System.Windows.Forms.TabPage();
			this.tabPage10 = new System.Windows.Forms.TabPage();
			this.signalAndProfileGrid = new GaltaVan.UI.GridControl();
			this.signalAndProfilePlotLabel = new System.Windows.Forms.Label();
			this.signalAndProfilePlot = new GaltaVan.UI.Plots.PlotControl();
			this.signalAndProfileLabel = new GaltaVan.UI.RichTextLabel();
			this.timeLabel = new System.Windows.Forms.Label();
			this.signalAndProfileCurrTempEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label32 = new System.Windows.Forms.Label();
			this.timeEdit = new GaltaVan.UI.FormattedEdit();
			this.defineSignalConditionsPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.intermediateStabilityPanel = new System.Windows.Forms.Panel();
			this.wantIntermediateStabilityCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.intermediateSignalStabilityControl = new GaltaVan.LabAssistant.Experiments.Controllers.SignalStabilityControl();
			this.label53 = new System.Windows.Forms.Label();
			this.initialStabilityPanel = new System.Windows.Forms.Panel();
			this.wantInitialStabilityCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.initialSignalStabilityControl = new GaltaVan.LabAssistant.Experiments.Controllers.SignalStabilityControl();
			this.label52 = new System.Windows.Forms.Label();
			this.richTextLabel31 = new GaltaVan.UI.RichTextLabel();
			this.waitForSignalStabilityPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.signalStabilityShowSignalsControl = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.signalConditionsFitControl = new GaltaVan.LabAssistant.Experiments.Controllers.SignalConditionsFitControl();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.stabilityProfileGrid = new GaltaVan.UI.GridControl();
			this.label40 = new System.Windows.Forms.Label();
			this.stabilityProfileGraph = new GaltaVan.UI.Plots.PlotControl();
			this.signalStabilityLabel = new GaltaVan.UI.RichTextLabel();
			this.label41 = new System.Windows.Forms.Label();
			this.currentTempEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label42 = new System.Windows.Forms.Label();
			this.elapsedTimeEdit = new GaltaVan.UI.FormattedEdit();
			this.defineReferenceExpPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.referenceProfilePanel = new System.Windows.Forms.Panel();
			this.referenceProfileGraph = new GaltaVan.UI.Plots.PlotControl();
			this.referenceProfileGrid = new GaltaVan.UI.GridControl();
			this.referenceProfileGraphLabel = new System.Windows.Forms.Label();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.browseReferenceButton = new System.Windows.Forms.Button();
			this.tbRefExperiment = new System.Windows.Forms.TextBox();
			this.label46 = new System.Windows.Forms.Label();
			this.richTextLabel34 = new GaltaVan.UI.RichTextLabel();
			this.insertRemoveSamplePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.insertRemoveLabel = new System.Windows.Forms.Label();
			this.insertRemoveSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.insertRemoveTitle = new GaltaVan.UI.RichTextLabel();
			this.timer = new System.Windows.Forms.Timer( this.components );
			this.donePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.richTextLabel15 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel16 = new GaltaVan.UI.RichTextLabel();
			this.decideAboutBaselinesPage.SuspendLayout();
			this.defineProfilePage.SuspendLayout();
			this.welcomePage2.SuspendLayout();
			this.obsoleteSettingInitialPage.SuspendLayout();
			this.panel1.SuspendLayout();
			this.conditionsGroup.SuspendLayout();
			this.signalAndProfilePage.SuspendLayout();
			this.tabControl2.SuspendLayout();
			this.tabPage10.SuspendLayout();
			this.defineSignalConditionsPage.SuspendLayout();
			this.intermediateStabilityPanel.SuspendLayout();
			this.initialStabilityPanel.SuspendLayout();
			this.waitForSignalStabilityPage.SuspendLayout();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.defineReferenceExpPage.SuspendLayout();
			this.referenceProfilePanel.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.insertRemoveSamplePage.SuspendLayout();
			this.donePage.SuspendLayout();
			this.SuspendLayout();
			// 
			// decideAboutBaselinesPage
			// 
			this.decideAboutBaselinesPage.Controls.Add( this.intermediateBaselineSelectControl );
			this.decideAboutBaselinesPage.Controls.Add( this.initialBaselineSelectControl );
			this.decideAboutBaselinesPage.Controls.Add( this.finalBaselineSelectControl );
			this.decideAboutBaselinesPage.Controls.Add( this.richTextLabel26 );
			this.decideAboutBaselinesPage.Location = new System.Drawing.Point( 0, 0 );
			this.decideAboutBaselinesPage.Name = "decideAboutBaselinesPage";
			this.decideAboutBaselinesPage.Size = new System.Drawing.Size( 880, 488 );
			this.decideAboutBaselinesPage.TabIndex = 18;
			this.decideAboutBaselinesPage.Visible = false;
			// 
			// intermediateBaselineSelectControl
			// 
			this.intermediateBaselineSelectControl.BaselineCheckboxText = "Want intermediate baselines";
			this.intermediateBaselineSelectControl.CollectWithSampleText = "If the sample is inert (expected heatflow less than detection limit) at the start of the experiment it is recommended to collect the baseline with the sample inserted. The baseline signal will reflect the characteristics of the calorimeter more accurately. ";
			this.intermediateBaselineSelectControl.DataSetKey = "wizSettings.intermediateBaseline";
			this.intermediateBaselineSelectControl.DefaultSlopePrefix = "µ";
			this.intermediateBaselineSelectControl.DefaultStdDevPrefix = "n";
			this.intermediateBaselineSelectControl.Location = new System.Drawing.Point( 14, 398 );
			this.intermediateBaselineSelectControl.Name = "intermediateBaselineSelectControl";
			this.intermediateBaselineSelectControl.ShowAutoStart = false;
			this.intermediateBaselineSelectControl.ShowUseAverageAsOffset = false;
			this.intermediateBaselineSelectControl.Size = new System.Drawing.Size( 354, 68 );
			this.intermediateBaselineSelectControl.TabIndex = 13;
			this.intermediateBaselineSelectControl.WantedSlopeUnit = "W/h";
			// 
			// initialBaselineSelectControl
			// 
			this.initialBaselineSelectControl.BaselineCheckboxText = "Want initial baseline";
			this.initialBaselineSelectControl.CollectWithSampleText = "If the sample is inert (expected heatflow less than detection limit) at the start of the experiment it is recommended to collect the baseline with the sample inserted. The baseline signal will reflect the characteristics of the calorimeter more accurately. ";
			this.initialBaselineSelectControl.DataSetKey = "wizSettings.initialBaseline";
			this.initialBaselineSelectControl.DefaultSlopePrefix = "µ";
			this.initialBaselineSelectControl.DefaultStdDevPrefix = "n";
			this.initialBaselineSelectControl.Location = new System.Drawing.Point( 10, 40 );
			this.initialBaselineSelectControl.Name = "initialBaselineSelectControl";
			this.initialBaselineSelectControl.ShowCollectWithSample = true;
			this.initialBaselineSelectControl.Size = new System.Drawing.Size( 354, 354 );
			this.initialBaselineSelectControl.TabIndex = 12;
			this.initialBaselineSelectControl.WantedSlopeUnit = "W/h";
			// 
			// finalBaselineSelectControl
			// 
			this.finalBaselineSelectControl.BaselineCheckboxText = "Want final baseline";
			this.finalBaselineSelectControl.CollectWithSampleText = "If the sample is inert (expected heatflow less than detection limit) at the end of the experiment it is recommended to collect the baseline with the sample inserted. The baseline signal will reflect the characteristics of the calorimeter more accurately. ";
			this.finalBaselineSelectControl.DataSetKey = "wizSettings.finalBaseline";
			this.finalBaselineSelectControl.DefaultSlopePrefix = "µ";
			this.finalBaselineSelectControl.DefaultStdDevPrefix = "n";
			this.finalBaselineSelectControl.Location = new System.Drawing.Point( 376, 40 );
			this.finalBaselineSelectControl.Name = "finalBaselineSelectControl";
			this.finalBaselineSelectControl.ShowCollectWithSample = true;
			this.finalBaselineSelectControl.ShowUseAverageAsOffset = false;
			this.finalBaselineSelectControl.Size = new System.Drawing.Size( 356, 354 );
			this.finalBaselineSelectControl.TabIndex = 11;
			this.finalBaselineSelectControl.WantedSlopeUnit = "W/h";
			// 
			// richTextLabel26
			// 
			this.richTextLabel26.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel26.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel26.Name = "richTextLabel26";
			this.richTextLabel26.RTF = "Decide about baselines";
			this.richTextLabel26.Size = new System.Drawing.Size( 218, 16 );
			this.richTextLabel26.TabIndex = 6;
			this.richTextLabel26.WordWrap = true;
			// 
			// defineProfilePage
			// 
			this.defineProfilePage.Controls.Add( this.coaxCalorimetersCheckbox );
			this.defineProfilePage.Controls.Add( this.defineProfilePlot );
			this.defineProfilePage.Controls.Add( this.defineProfileGrid );
			this.defineProfilePage.Controls.Add( this.defineProfilePlotLabel );
			this.defineProfilePage.Controls.Add( this.richTextLabel27 );
			this.defineProfilePage.Location = new System.Drawing.Point( 0, 0 );
			this.defineProfilePage.Name = "defineProfilePage";
			this.defineProfilePage.Size = new System.Drawing.Size( 880, 488 );
			this.defineProfilePage.TabIndex = 19;
			this.defineProfilePage.Visible = false;
			// 
			// coaxCalorimetersCheckbox
			// 
			this.coaxCalorimetersCheckbox.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
			this.coaxCalorimetersCheckbox.DataSetKey = "wizSettings.coaxCalorimeters";
			this.coaxCalorimetersCheckbox.Location = new System.Drawing.Point( 10, 442 );
			this.coaxCalorimetersCheckbox.Name = "coaxCalorimetersCheckbox";
			this.coaxCalorimetersCheckbox.ReadOnlyDefault = false;
			this.coaxCalorimetersCheckbox.Size = new System.Drawing.Size( 408, 32 );
			this.coaxCalorimetersCheckbox.Subscribe = true;
			this.coaxCalorimetersCheckbox.TabIndex = 60;
			this.coaxCalorimetersCheckbox.Text = "Regulate calorimeters to new temperatures";
			this.coaxCalorimetersCheckbox.ThreeState = true;
			this.coaxCalorimetersCheckbox.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// defineProfilePlot
			// 
			this.defineProfilePlot.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.defineProfilePlot.BackColor = System.Drawing.Color.Black;
			this.defineProfilePlot.BoundingRectColor = System.Drawing.Color.White;
			this.defineProfilePlot.DrawMajorGridLines = true;
			this.defineProfilePlot.ForeColor = System.Drawing.Color.White;
			this.defineProfilePlot.Location = new System.Drawing.Point( 438, 52 );
			this.defineProfilePlot.MajorGridLineColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ) );
			this.defineProfilePlot.MajorTickColor = System.Drawing.Color.White;
			this.defineProfilePlot.MinorGridLineColor = System.Drawing.SystemColors.ControlDarkDark;
			this.defineProfilePlot.MinorTickColor = System.Drawing.Color.White;
			this.defineProfilePlot.Name = "defineProfilePlot";
			this.defineProfilePlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Vertical;
			this.defineProfilePlot.PlotPartBackColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ) );
			this.defineProfilePlot.Size = new System.Drawing.Size( 434, 422 );
			this.defineProfilePlot.TabIndex = 6;
			this.defineProfilePlot.TickTextColor = System.Drawing.Color.White;
			this.defineProfilePlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.defineProfilePlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// defineProfileGrid
			// 
			this.defineProfileGrid.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left ) ) );
			this.defineProfileGrid.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.defineProfileGrid.DefaultRowHeight = 22;
			this.defineProfileGrid.Location = new System.Drawing.Point( 10, 40 );
			this.defineProfileGrid.Name = "defineProfileGrid";
			this.defineProfileGrid.OneClickEdit = true;
			this.defineProfileGrid.Size = new System.Drawing.Size( 416, 402 );
			this.defineProfileGrid.TabIndex = 7;
			// 
			// defineProfilePlotLabel
			// 
			this.defineProfilePlotLabel.Location = new System.Drawing.Point( 434, 36 );
			this.defineProfilePlotLabel.Name = "defineProfilePlotLabel";
			this.defineProfilePlotLabel.Size = new System.Drawing.Size( 176, 14 );
			this.defineProfilePlotLabel.TabIndex = 5;
			this.defineProfilePlotLabel.Text = "Temperature profile graph:";
			// 
			// richTextLabel27
			// 
			this.richTextLabel27.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel27.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel27.Name = "richTextLabel27";
			this.richTextLabel27.RTF = "Define temperature profile";
			this.richTextLabel27.Size = new System.Drawing.Size( 168, 16 );
			this.richTextLabel27.TabIndex = 4;
			this.richTextLabel27.WordWrap = true;
			// 
			// welcomePage2
			// 
			this.welcomePage2.Controls.Add( this.pictureBox2 );
			this.welcomePage2.Controls.Add( this.label26 );
			this.welcomePage2.Controls.Add( this.richTextLabel28 );
			this.welcomePage2.Location = new System.Drawing.Point( 0, 0 );
			this.welcomePage2.Name = "welcomePage2";
			this.welcomePage2.Size = new System.Drawing.Size( 880, 488 );
			this.welcomePage2.TabIndex = 20;
			this.welcomePage2.Visible = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.BackColor = System.Drawing.Color.White;
			this.pictureBox2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Left;
			this.pictureBox2.Image = ( (System.Drawing.Image) ( resources.GetObject( "pictureBox2.Image" ) ) );
			this.pictureBox2.Location = new System.Drawing.Point( 0, 0 );
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size( 154, 488 );
			this.pictureBox2.TabIndex = 3;
			this.pictureBox2.TabStop = false;
			this.pictureBox2.Text = "pictureBox2";
			// 
			// label26
			// 
			this.label26.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.label26.Location = new System.Drawing.Point( 160, 10 );
			this.label26.Name = "label26";
			this.label26.Size = new System.Drawing.Size( 458, 22 );
			this.label26.TabIndex = 4;
			this.label26.Text = "Welcome to the \"temperature step\" ampoule experiment wizard";
			// 
			// richTextLabel28
			// 
			this.richTextLabel28.Location = new System.Drawing.Point( 160, 40 );
			this.richTextLabel28.Name = "richTextLabel28";
			this.richTextLabel28.RTF = "This wizard is used to run an ampoule experiment at different temperatures.";
			this.richTextLabel28.Size = new System.Drawing.Size( 364, 82 );
			this.richTextLabel28.TabIndex = 5;
			this.richTextLabel28.WordWrap = true;
			// 
			// obsoleteSettingInitialPage
			// 
			this.obsoleteSettingInitialPage.Controls.Add( this.subscriberEdit8 );
			this.obsoleteSettingInitialPage.Controls.Add( this.subscriberEdit9 );
			this.obsoleteSettingInitialPage.Controls.Add( this.label27 );
			this.obsoleteSettingInitialPage.Controls.Add( this.label28 );
			this.obsoleteSettingInitialPage.Controls.Add( this.label29 );
			this.obsoleteSettingInitialPage.Controls.Add( this.totalTime );
			this.obsoleteSettingInitialPage.Controls.Add( this.titleLabel );
			this.obsoleteSettingInitialPage.Controls.Add( this.panel1 );
			this.obsoleteSettingInitialPage.Controls.Add( this.autoStartCheckBox );
			this.obsoleteSettingInitialPage.Controls.Add( this.autoStartAfterCheckBox );
			this.obsoleteSettingInitialPage.Controls.Add( this.conditionsGroup );
			this.obsoleteSettingInitialPage.Location = new System.Drawing.Point( 0, 0 );
			this.obsoleteSettingInitialPage.Name = "obsoleteSettingInitialPage";
			this.obsoleteSettingInitialPage.Size = new System.Drawing.Size( 880, 488 );
			this.obsoleteSettingInitialPage.TabIndex = 21;
			this.obsoleteSettingInitialPage.Visible = false;
			// 
			// subscriberEdit8
			// 
			this.subscriberEdit8.AllowFocus = false;
			this.subscriberEdit8.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit8.DataSetKey = "signalGreater";
			this.subscriberEdit8.Format = "#.###";
			this.subscriberEdit8.Location = new System.Drawing.Point( 210, 62 );
			this.subscriberEdit8.Name = "subscriberEdit8";
			this.subscriberEdit8.ReadOnlyDefault = false;
			this.subscriberEdit8.Size = new System.Drawing.Size( 78, 20 );
			this.subscriberEdit8.TabIndex = 20;
			this.subscriberEdit8.TabStop = false;
			this.subscriberEdit8.UsePrefix = true;
			this.subscriberEdit8.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.subscriberEdit8.WantReturn = true;
			// 
			// subscriberEdit9
			// 
			this.subscriberEdit9.AllowFocus = false;
			this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit9.DataSetKey = "signalGreater";
			this.subscriberEdit9.Format = "#.###";
			this.subscriberEdit9.Location = new System.Drawing.Point( 210, 38 );
			this.subscriberEdit9.Name = "subscriberEdit9";
			this.subscriberEdit9.ReadOnlyDefault = false;
			this.subscriberEdit9.Size = new System.Drawing.Size( 78, 20 );
			this.subscriberEdit9.TabIndex = 21;
			this.subscriberEdit9.TabStop = false;
			this.subscriberEdit9.UsePrefix = true;
			this.subscriberEdit9.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.subscriberEdit9.WantReturn = true;
			// 
			// label27
			// 
			this.label27.Location = new System.Drawing.Point( 10, 64 );
			this.label27.Name = "label27";
			this.label27.Size = new System.Drawing.Size( 138, 23 );
			this.label27.TabIndex = 24;
			this.label27.Text = "Estimated time left:";
			// 
			// label28
			// 
			this.label28.Location = new System.Drawing.Point( 10, 40 );
			this.label28.Name = "label28";
			this.label28.Size = new System.Drawing.Size( 114, 23 );
			this.label28.TabIndex = 25;
			this.label28.Text = "Current temperature:";
			// 
			// label29
			// 
			this.label29.Location = new System.Drawing.Point( 10, 96 );
			this.label29.Name = "label29";
			this.label29.Size = new System.Drawing.Size( 336, 50 );
			this.label29.TabIndex = 18;
			this.label29.Text = "After the initial temperature is reached a baseline will be collected.  You can set the conditions for the baseline start now (the conditions will not be checked until the initial temperature is reached).";
			// 
			// totalTime
			// 
			this.totalTime.AllowFocus = false;
			this.totalTime.DataSetKey = "maxBaselineWait";
			this.totalTime.Format = "##m ##s";
			this.totalTime.Location = new System.Drawing.Point( 210, 154 );
			this.totalTime.Name = "totalTime";
			this.totalTime.ParsePrefix = false;
			this.totalTime.ParseRelativeTime = true;
			this.totalTime.ReadOnlyDefault = false;
			this.totalTime.Size = new System.Drawing.Size( 78, 20 );
			this.totalTime.Subscribe = true;
			this.totalTime.TabIndex = 16;
			this.totalTime.TabStop = false;
			this.totalTime.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.totalTime.WantReturn = true;
			// 
			// titleLabel
			// 
			this.titleLabel.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.titleLabel.Location = new System.Drawing.Point( 10, 10 );
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.RTF = "Setting initial temperature (12 °C)";
			this.titleLabel.Size = new System.Drawing.Size( 218, 16 );
			this.titleLabel.TabIndex = 15;
			this.titleLabel.WordWrap = true;
			// 
			// panel1
			// 
			this.panel1.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.panel1.Controls.Add( this.initialBaselineWaitPlot );
			this.panel1.Location = new System.Drawing.Point( 372, 10 );
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size( 500, 468 );
			this.panel1.TabIndex = 23;
			this.panel1.Text = "panel1";
			// 
			// initialBaselineWaitPlot
			// 
			this.initialBaselineWaitPlot.AutoScaleX = false;
			this.initialBaselineWaitPlot.AutoScaleY = false;
			this.initialBaselineWaitPlot.BackColor = System.Drawing.Color.Black;
			this.initialBaselineWaitPlot.BoundingRectColor = System.Drawing.Color.White;
			this.initialBaselineWaitPlot.Dock = System.Windows.Forms.DockStyle.Fill;
			this.initialBaselineWaitPlot.HasHorizontalScroller = true;
			this.initialBaselineWaitPlot.Location = new System.Drawing.Point( 0, 0 );
			this.initialBaselineWaitPlot.MajorGridLineColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 255 ) ) ) ), ( ( int) ( ( ( byte) ( 128 ) ) ) ), ( ( int) ( ( ( byte) ( 255 ) ) ) ) );
			this.initialBaselineWaitPlot.MajorTickColor = System.Drawing.Color.White;
			this.initialBaselineWaitPlot.MinorGridLineColor = System.Drawing.Color.Green;
			this.initialBaselineWaitPlot.MinorTickColor = System.Drawing.Color.White;
			this.initialBaselineWaitPlot.Name = "initialBaselineWaitPlot";
			this.initialBaselineWaitPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Vertical;
			this.initialBaselineWaitPlot.PlotPartBackColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ) );
			this.initialBaselineWaitPlot.Size = new System.Drawing.Size( 500, 468 );
			this.initialBaselineWaitPlot.TabIndex = 1;
			this.initialBaselineWaitPlot.TickTextColor = System.Drawing.Color.White;
			this.initialBaselineWaitPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.initialBaselineWaitPlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// autoStartCheckBox
			// 
			this.autoStartCheckBox.DataSetKey = "automaticBaselineStart";
			this.autoStartCheckBox.Location = new System.Drawing.Point( 14, 176 );
			this.autoStartCheckBox.Name = "autoStartCheckBox";
			this.autoStartCheckBox.ReadOnlyDefault = false;
			this.autoStartCheckBox.Size = new System.Drawing.Size( 201, 23 );
			this.autoStartCheckBox.TabIndex = 19;
			this.autoStartCheckBox.Text = "Automatically start baseline when...";
			this.autoStartCheckBox.Undefined = false;
			// 
			// autoStartAfterCheckBox
			// 
			this.autoStartAfterCheckBox.DataSetKey = "useMaxBaselineWait";
			this.autoStartAfterCheckBox.Location = new System.Drawing.Point( 14, 152 );
			this.autoStartAfterCheckBox.Name = "autoStartAfterCheckBox";
			this.autoStartAfterCheckBox.ReadOnlyDefault = false;
			this.autoStartAfterCheckBox.Size = new System.Drawing.Size( 190, 23 );
			this.autoStartAfterCheckBox.TabIndex = 22;
			this.autoStartAfterCheckBox.Text = "Automatically start baseline after";
			this.autoStartAfterCheckBox.Undefined = false;
			// 
			// conditionsGroup
			// 
			this.conditionsGroup.Controls.Add( this.checkBox1 );
			this.conditionsGroup.Controls.Add( this.formattedEdit2 );
			this.conditionsGroup.Controls.Add( this.checkBox2 );
			this.conditionsGroup.Controls.Add( this.formattedEdit3 );
			this.conditionsGroup.Controls.Add( this.checkBox3 );
			this.conditionsGroup.Controls.Add( this.formattedEdit5 );
			this.conditionsGroup.Controls.Add( this.formattedEdit6 );
			this.conditionsGroup.Controls.Add( this.checkBox4 );
			this.conditionsGroup.Controls.Add( this.checkBox5 );
			this.conditionsGroup.Controls.Add( this.formattedEdit7 );
			this.conditionsGroup.Location = new System.Drawing.Point( 6, 180 );
			this.conditionsGroup.Name = "conditionsGroup";
			this.conditionsGroup.Size = new System.Drawing.Size( 360, 160 );
			this.conditionsGroup.TabIndex = 17;
			this.conditionsGroup.TabStop = false;
			// 
			// checkBox1
			// 
			this.checkBox1.DataSetKey = "useSignalGreater";
			this.checkBox1.Location = new System.Drawing.Point( 22, 20 );
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.ReadOnlyDefault = false;
			this.checkBox1.Size = new System.Drawing.Size( 152, 23 );
			this.checkBox1.TabIndex = 8;
			this.checkBox1.Text = "Signal is greater than";
			this.checkBox1.Undefined = false;
			this.checkBox1.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// formattedEdit2
			// 
			this.formattedEdit2.AllowFocus = false;
			this.formattedEdit2.DataSetKey = "signalGreater";
			this.formattedEdit2.Format = "#.###";
			this.formattedEdit2.Location = new System.Drawing.Point( 204, 20 );
			this.formattedEdit2.Name = "formattedEdit2";
			this.formattedEdit2.ReadOnlyDefault = false;
			this.formattedEdit2.Size = new System.Drawing.Size( 78, 20 );
			this.formattedEdit2.TabIndex = 9;
			this.formattedEdit2.TabStop = false;
			this.formattedEdit2.UsePrefix = true;
			this.formattedEdit2.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.formattedEdit2.WantReturn = true;
			// 
			// checkBox2
			// 
			this.checkBox2.DataSetKey = "useSignalLess";
			this.checkBox2.Location = new System.Drawing.Point( 22, 44 );
			this.checkBox2.Name = "checkBox2";
			this.checkBox2.ReadOnlyDefault = false;
			this.checkBox2.Size = new System.Drawing.Size( 144, 23 );
			this.checkBox2.TabIndex = 3;
			this.checkBox2.Text = "Signal is less than";
			this.checkBox2.Undefined = false;
			this.checkBox2.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// formattedEdit3
			// 
			this.formattedEdit3.AllowFocus = false;
			this.formattedEdit3.DataSetKey = "signalLess";
			this.formattedEdit3.Format = "#.###";
			this.formattedEdit3.Location = new System.Drawing.Point( 204, 44 );
			this.formattedEdit3.Name = "formattedEdit3";
			this.formattedEdit3.ReadOnlyDefault = false;
			this.formattedEdit3.Size = new System.Drawing.Size( 78, 20 );
			this.formattedEdit3.TabIndex = 5;
			this.formattedEdit3.TabStop = false;
			this.formattedEdit3.UsePrefix = true;
			this.formattedEdit3.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.formattedEdit3.WantReturn = true;
			// 
			// checkBox3
			// 
			this.checkBox3.DataSetKey = "useSlopeGreater";
			this.checkBox3.Location = new System.Drawing.Point( 22, 70 );
			this.checkBox3.Name = "checkBox3";
			this.checkBox3.ReadOnlyDefault = false;
			this.checkBox3.Size = new System.Drawing.Size( 156, 23 );
			this.checkBox3.TabIndex = 6;
			this.checkBox3.Text = "Slope is greater than";
			this.checkBox3.Undefined = false;
			this.checkBox3.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// formattedEdit5
			// 
			this.formattedEdit5.AllowFocus = false;
			this.formattedEdit5.DataSetKey = "slopeGreater";
			this.formattedEdit5.Format = "#.###";
			this.formattedEdit5.Location = new System.Drawing.Point( 204, 70 );
			this.formattedEdit5.Name = "formattedEdit5";
			this.formattedEdit5.ReadOnlyDefault = false;
			this.formattedEdit5.Size = new System.Drawing.Size( 78, 20 );
			this.formattedEdit5.TabIndex = 7;
			this.formattedEdit5.TabStop = false;
			this.formattedEdit5.UsePrefix = true;
			this.formattedEdit5.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.formattedEdit5.WantReturn = true;
			// 
			// formattedEdit6
			// 
			this.formattedEdit6.AllowFocus = false;
			this.formattedEdit6.DataSetKey = "slopeLess";
			this.formattedEdit6.Format = "#.###";
			this.formattedEdit6.Location = new System.Drawing.Point( 204, 94 );
			this.formattedEdit6.Name = "formattedEdit6";
			this.formattedEdit6.ReadOnlyDefault = false;
			this.formattedEdit6.Size = new System.Drawing.Size( 78, 20 );
			this.formattedEdit6.TabIndex = 4;
			this.formattedEdit6.TabStop = false;
			this.formattedEdit6.UsePrefix = true;
			this.formattedEdit6.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.formattedEdit6.WantReturn = true;
			// 
			// checkBox4
			// 
			this.checkBox4.DataSetKey = "useSlopeLess";
			this.checkBox4.Location = new System.Drawing.Point( 22, 92 );
			this.checkBox4.Name = "checkBox4";
			this.checkBox4.ReadOnlyDefault = false;
			this.checkBox4.Size = new System.Drawing.Size( 170, 23 );
			this.checkBox4.TabIndex = 1;
			this.checkBox4.Text = "Slope is less than";
			this.checkBox4.Undefined = false;
			this.checkBox4.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// checkBox5
			// 
			this.checkBox5.DataSetKey = "useStdDevLess";
			this.checkBox5.Location = new System.Drawing.Point( 22, 116 );
			this.checkBox5.Name = "checkBox5";
			this.checkBox5.ReadOnlyDefault = false;
			this.checkBox5.Size = new System.Drawing.Size( 174, 23 );
			this.checkBox5.TabIndex = 0;
			this.checkBox5.Text = "Standard dev. is less than";
			this.checkBox5.Undefined = false;
			this.checkBox5.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// formattedEdit7
			// 
			this.formattedEdit7.AllowFocus = false;
			this.formattedEdit7.DataSetKey = "stdDevLess";
			this.formattedEdit7.Format = "#.###";
			this.formattedEdit7.Location = new System.Drawing.Point( 204, 120 );
			this.formattedEdit7.Name = "formattedEdit7";
			this.formattedEdit7.ReadOnlyDefault = false;
			this.formattedEdit7.Size = new System.Drawing.Size( 78, 20 );
			this.formattedEdit7.TabIndex = 2;
			this.formattedEdit7.TabStop = false;
			this.formattedEdit7.UsePrefix = true;
			this.formattedEdit7.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.formattedEdit7.WantReturn = true;
			// 
			// signalAndProfilePage
			// 
			this.signalAndProfilePage.Controls.Add( this.tabControl2 );
			this.signalAndProfilePage.Controls.Add( this.signalAndProfileLabel );
			this.signalAndProfilePage.Controls.Add( this.timeLabel );
			this.signalAndProfilePage.Controls.Add( this.signalAndProfileCurrTempEdit );
			this.signalAndProfilePage.Controls.Add( this.label32 );
			this.signalAndProfilePage.Controls.Add( this.timeEdit );
			this.signalAndProfilePage.Location = new System.Drawing.Point( 0, 0 );
			this.signalAndProfilePage.Name = "signalAndProfilePage";
			this.signalAndProfilePage.Size = new System.Drawing.Size( 880, 488 );
			this.signalAndProfilePage.TabIndex = 23;
			this.signalAndProfilePage.Visible = false;
			// 
			// tabControl2
			// 
			this.tabControl2.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.tabControl2.Controls.Add( this.signalTabPage );
			this.tabControl2.Controls.Add( this.tabPage10 );
			this.tabControl2.Location = new System.Drawing.Point( 10, 88 );
			this.tabControl2.Name = "tabControl2";
			this.tabControl2.SelectedIndex = 0;
			this.tabControl2.Size = new System.Drawing.Size( 862, 390 );
			this.tabControl2.TabIndex = 21;
			// 
			// signalTabPage
			// 
			this.signalTabPage.Location = new System.Drawing.Point( 4, 22 );
			this.signalTabPage.Name = "signalTabPage";
			this.signalTabPage.Size = new System.Drawing.Size( 854, 364 );
			this.signalTabPage.TabIndex = 0;
			this.signalTabPage.Text = "Signal";
			// 
			// tabPage10
			// 
			this.tabPage10.Controls.Add( this.signalAndProfileGrid );
			this.tabPage10.Controls.Add( this.signalAndProfilePlotLabel );
			this.tabPage10.Controls.Add( this.signalAndProfilePlot );
			this.tabPage10.Location = new System.Drawing.Point( 4, 22 );
			this.tabPage10.Name = "tabPage10";
			this.tabPage10.Size = new System.Drawing.Size( 854, 364 );
			this.tabPage10.TabIndex = 1;
			this.tabPage10.Text = "Temperature profile";
			this.tabPage10.Visible = false;
			// 
			// signalAndProfileGrid
			// 
			this.signalAndProfileGrid.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left ) ) );
			this.signalAndProfileGrid.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.signalAndProfileGrid.DefaultRowHeight = 22;
			this.signalAndProfileGrid.Location = new System.Drawing.Point( 6, 10 );
			this.signalAndProfileGrid.Name = "signalAndProfileGrid";
			this.signalAndProfileGrid.OneClickEdit = true;
			this.signalAndProfileGrid.Size = new System.Drawing.Size( 360, 346 );
			this.signalAndProfileGrid.TabIndex = 3;
			// 
			// signalAndProfilePlotLabel
			// 
			this.signalAndProfilePlotLabel.Location = new System.Drawing.Point( 376, 10 );
			this.signalAndProfilePlotLabel.Name = "signalAndProfilePlotLabel";
			this.signalAndProfilePlotLabel.Size = new System.Drawing.Size( 176, 14 );
			this.signalAndProfilePlotLabel.TabIndex = 2;
			this.signalAndProfilePlotLabel.Text = "Temperature profile graph:";
			// 
			// signalAndProfilePlot
			// 
			this.signalAndProfilePlot.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.signalAndProfilePlot.BackColor = System.Drawing.Color.Black;
			this.signalAndProfilePlot.BoundingRectColor = System.Drawing.Color.White;
			this.signalAndProfilePlot.DrawMajorGridLines = true;
			this.signalAndProfilePlot.ForeColor = System.Drawing.Color.White;
			this.signalAndProfilePlot.Location = new System.Drawing.Point( 376, 26 );
			this.signalAndProfilePlot.MajorGridLineColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ) );
			this.signalAndProfilePlot.MajorTickColor = System.Drawing.Color.White;
			this.signalAndProfilePlot.MinorGridLineColor = System.Drawing.SystemColors.ControlDarkDark;
			this.signalAndProfilePlot.MinorTickColor = System.Drawing.Color.White;
			this.signalAndProfilePlot.Name = "signalAndProfilePlot";
			this.signalAndProfilePlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Vertical;
			this.signalAndProfilePlot.PlotPartBackColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ) );
			this.signalAndProfilePlot.Size = new System.Drawing.Size( 474, 330 );
			this.signalAndProfilePlot.TabIndex = 3;
			this.signalAndProfilePlot.TickTextColor = System.Drawing.Color.White;
			this.signalAndProfilePlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.signalAndProfilePlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// signalAndProfileLabel
			// 
			this.signalAndProfileLabel.AutoTrimDirection = GaltaVan.UI.TrimDirection.Both;
			this.signalAndProfileLabel.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.signalAndProfileLabel.Location = new System.Drawing.Point( 10, 10 );
			this.signalAndProfileLabel.Name = "signalAndProfileLabel";
			this.signalAndProfileLabel.RTF = "Scanning to second temperature (45 °C)";
			this.signalAndProfileLabel.Size = new System.Drawing.Size( 251, 16 );
			this.signalAndProfileLabel.TabIndex = 17;
			// 
			// timeLabel
			// 
			this.timeLabel.Location = new System.Drawing.Point( 10, 62 );
			this.timeLabel.Name = "timeLabel";
			this.timeLabel.Size = new System.Drawing.Size( 106, 16 );
			this.timeLabel.TabIndex = 20;
			this.timeLabel.Text = "Estimated time left:";
			// 
			// signalAndProfileCurrTempEdit
			// 
			this.signalAndProfileCurrTempEdit.AllowFocus = false;
			this.signalAndProfileCurrTempEdit.EditColor = System.Drawing.SystemColors.Info;
			this.signalAndProfileCurrTempEdit.DataSetKey = null;
			this.signalAndProfileCurrTempEdit.Format = "#.0000";
			this.signalAndProfileCurrTempEdit.Location = new System.Drawing.Point( 130, 38 );
			this.signalAndProfileCurrTempEdit.Name = "signalAndProfileCurrTempEdit";
			this.signalAndProfileCurrTempEdit.ReadOnlyDefault = false;
			this.signalAndProfileCurrTempEdit.Size = new System.Drawing.Size( 78, 20 );
			this.signalAndProfileCurrTempEdit.Subscribe = true;
			this.signalAndProfileCurrTempEdit.TabIndex = 18;
			this.signalAndProfileCurrTempEdit.TabStop = false;
			this.signalAndProfileCurrTempEdit.UsePrefix = true;
			this.signalAndProfileCurrTempEdit.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.signalAndProfileCurrTempEdit.WantReturn = true;
			// 
			// label32
			// 
			this.label32.Location = new System.Drawing.Point( 10, 40 );
			this.label32.Name = "label32";
			this.label32.Size = new System.Drawing.Size( 110, 14 );
			this.label32.TabIndex = 19;
			this.label32.Text = "Current temperature:";
			// 
			// timeEdit
			// 
			this.timeEdit.Format = "#d #h #m #s";
			this.timeEdit.Location = new System.Drawing.Point( 130, 60 );
			this.timeEdit.Name = "timeEdit";
			this.timeEdit.ParsePrefix = false;
			this.timeEdit.ReadOnly = true;
			this.timeEdit.Size = new System.Drawing.Size( 78, 20 );
			this.timeEdit.TabIndex = 22;
			this.timeEdit.Value = 0;
			// 
			// defineSignalConditionsPage
			// 
			this.defineSignalConditionsPage.Controls.Add( this.intermediateStabilityPanel );
			this.defineSignalConditionsPage.Controls.Add( this.initialStabilityPanel );
			this.defineSignalConditionsPage.Controls.Add( this.richTextLabel31 );
			this.defineSignalConditionsPage.Location = new System.Drawing.Point( 0, 0 );
			this.defineSignalConditionsPage.Name = "defineSignalConditionsPage";
			this.defineSignalConditionsPage.Size = new System.Drawing.Size( 880, 488 );
			this.defineSignalConditionsPage.TabIndex = 24;
			this.defineSignalConditionsPage.Visible = false;
			// 
			// intermediateStabilityPanel
			// 
			this.intermediateStabilityPanel.Controls.Add( this.wantIntermediateStabilityCheckbox );
			this.intermediateStabilityPanel.Controls.Add( this.intermediateSignalStabilityControl );
			this.intermediateStabilityPanel.Controls.Add( this.label53 );
			this.intermediateStabilityPanel.Location = new System.Drawing.Point( 10, 258 );
			this.intermediateStabilityPanel.Name = "intermediateStabilityPanel";
			this.intermediateStabilityPanel.Size = new System.Drawing.Size( 756, 222 );
			this.intermediateStabilityPanel.TabIndex = 56;
			// 
			// wantIntermediateStabilityCheckbox
			// 
			this.wantIntermediateStabilityCheckbox.DataSetKey = "wizSettings.wantIntermediateStability";
			this.wantIntermediateStabilityCheckbox.Location = new System.Drawing.Point( 0, 0 );
			this.wantIntermediateStabilityCheckbox.Name = "wantIntermediateStabilityCheckbox";
			this.wantIntermediateStabilityCheckbox.ReadOnlyDefault = false;
			this.wantIntermediateStabilityCheckbox.Size = new System.Drawing.Size( 338, 18 );
			this.wantIntermediateStabilityCheckbox.Subscribe = true;
			this.wantIntermediateStabilityCheckbox.TabIndex = 58;
			this.wantIntermediateStabilityCheckbox.Text = "Want signal stability conditions for intermediate temperatures";
			this.wantIntermediateStabilityCheckbox.ThreeState = true;
			this.wantIntermediateStabilityCheckbox.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			this.wantIntermediateStabilityCheckbox.CheckStateChanged += new System.EventHandler( this.wantStabilityCheckbox_CheckStateChanged );
			// 
			// intermediateSignalStabilityControl
			// 
			this.intermediateSignalStabilityControl.DataSetKey = "wizSettings.intermediateStability";
			this.intermediateSignalStabilityControl.Location = new System.Drawing.Point( 18, 60 );
			this.intermediateSignalStabilityControl.Name = "intermediateSignalStabilityControl";
			this.intermediateSignalStabilityControl.Size = new System.Drawing.Size( 428, 138 );
			this.intermediateSignalStabilityControl.TabIndex = 57;
			this.intermediateSignalStabilityControl.Title = "Signal stability conditions for intermediate temperatures:";
			this.intermediateSignalStabilityControl.WantedSlopeUnit = "W/h";
			// 
			// label53
			// 
			this.label53.Location = new System.Drawing.Point( 16, 28 );
			this.label53.Name = "label53";
			this.label53.Size = new System.Drawing.Size( 524, 28 );
			this.label53.TabIndex = 55;
			this.label53.Text = "The intermediate signal stability conditions must be met whenever a new isothermal phase is reached. NOTE! The duration entered  for the isothermal phase does not include the wait for signal stability.";
			// 
			// initialStabilityPanel
			// 
			this.initialStabilityPanel.Controls.Add( this.wantInitialStabilityCheckbox );
			this.initialStabilityPanel.Controls.Add( this.initialSignalStabilityControl );
			this.initialStabilityPanel.Controls.Add( this.label52 );
			this.initialStabilityPanel.Location = new System.Drawing.Point( 10, 40 );
			this.initialStabilityPanel.Name = "initialStabilityPanel";
			this.initialStabilityPanel.Size = new System.Drawing.Size( 652, 210 );
			this.initialStabilityPanel.TabIndex = 55;
			// 
			// wantInitialStabilityCheckbox
			// 
			this.wantInitialStabilityCheckbox.DataSetKey = "wizSettings.wantInitialStability";
			this.wantInitialStabilityCheckbox.Location = new System.Drawing.Point( 0, 0 );
			this.wantInitialStabilityCheckbox.Name = "wantInitialStabilityCheckbox";
			this.wantInitialStabilityCheckbox.ReadOnlyDefault = false;
			this.wantInitialStabilityCheckbox.Size = new System.Drawing.Size( 242, 18 );
			this.wantInitialStabilityCheckbox.Subscribe = true;
			this.wantInitialStabilityCheckbox.TabIndex = 59;
			this.wantInitialStabilityCheckbox.Text = "Want initial signal stability conditions";
			this.wantInitialStabilityCheckbox.ThreeState = true;
			this.wantInitialStabilityCheckbox.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			this.wantInitialStabilityCheckbox.CheckStateChanged += new System.EventHandler( this.wantStabilityCheckbox_CheckStateChanged );
			// 
			// initialSignalStabilityControl
			// 
			this.initialSignalStabilityControl.DataSetKey = "wizSettings.initialStability";
			this.initialSignalStabilityControl.Location = new System.Drawing.Point( 16, 66 );
			this.initialSignalStabilityControl.Name = "initialSignalStabilityControl";
			this.initialSignalStabilityControl.Size = new System.Drawing.Size( 430, 140 );
			this.initialSignalStabilityControl.TabIndex = 55;
			this.initialSignalStabilityControl.Title = "Initial signal stability conditions:";
			this.initialSignalStabilityControl.WantedSlopeUnit = "W/h";
			// 
			// label52
			// 
			this.label52.Location = new System.Drawing.Point( 16, 28 );
			this.label52.Name = "label52";
			this.label52.Size = new System.Drawing.Size( 524, 28 );
			this.label52.TabIndex = 54;
			this.label52.Text = "The initial signal stability conditions must be met after the initial temperature has been reached and before the temperature profile is started.";
			// 
			// richTextLabel31
			// 
			this.richTextLabel31.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel31.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel31.Name = "richTextLabel31";
			this.richTextLabel31.RTF = "Define signal conditions";
			this.richTextLabel31.Size = new System.Drawing.Size( 272, 16 );
			this.richTextLabel31.TabIndex = 27;
			this.richTextLabel31.WordWrap = true;
			// 
			// waitForSignalStabilityPage
			// 
			this.waitForSignalStabilityPage.Controls.Add( this.tabControl1 );
			this.waitForSignalStabilityPage.Controls.Add( this.signalStabilityLabel );
			this.waitForSignalStabilityPage.Controls.Add( this.label41 );
			this.waitForSignalStabilityPage.Controls.Add( this.currentTempEdit );
			this.waitForSignalStabilityPage.Controls.Add( this.label42 );
			this.waitForSignalStabilityPage.Controls.Add( this.elapsedTimeEdit );
			this.waitForSignalStabilityPage.Location = new System.Drawing.Point( 0, 0 );
			this.waitForSignalStabilityPage.Name = "waitForSignalStabilityPage";
			this.waitForSignalStabilityPage.Size = new System.Drawing.Size( 880, 488 );
			this.waitForSignalStabilityPage.TabIndex = 25;
			this.waitForSignalStabilityPage.Visible = false;
			// 
			// tabControl1
			// 
			this.tabControl1.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.tabControl1.Controls.Add( this.tabPage1 );
			this.tabControl1.Controls.Add( this.tabPage2 );
			this.tabControl1.Location = new System.Drawing.Point( 9, 88 );
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size( 862, 390 );
			this.tabControl1.TabIndex = 27;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add( this.signalStabilityShowSignalsControl );
			this.tabPage1.Controls.Add( this.signalConditionsFitControl );
			this.tabPage1.Location = new System.Drawing.Point( 4, 22 );
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size( 854, 364 );
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Signal";
			// 
			// signalStabilityShowSignalsControl
			// 
			this.signalStabilityShowSignalsControl.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.signalStabilityShowSignalsControl.Location = new System.Drawing.Point( 384, 8 );
			this.signalStabilityShowSignalsControl.MessageText = "{\\b NOTE!} The selection only applies to what is shown on this page. The conditions must be met by all signals before the baseline is automatically started.";
			this.signalStabilityShowSignalsControl.Name = "signalStabilityShowSignalsControl";
			this.signalStabilityShowSignalsControl.Size = new System.Drawing.Size( 464, 348 );
			this.signalStabilityShowSignalsControl.TabIndex = 0;
			// 
			// signalConditionsFitControl
			// 
			this.signalConditionsFitControl.Location = new System.Drawing.Point( 10, 10 );
			this.signalConditionsFitControl.Name = "signalConditionsFitControl";
			this.signalConditionsFitControl.Size = new System.Drawing.Size( 360, 198 );
			this.signalConditionsFitControl.TabIndex = 58;
			this.signalConditionsFitControl.WantedSlopeUnit = "W/h";
			this.signalConditionsFitControl.WantedStdDevUnit = "";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add( this.stabilityProfileGrid );
			this.tabPage2.Controls.Add( this.label40 );
			this.tabPage2.Controls.Add( this.stabilityProfileGraph );
			this.tabPage2.Location = new System.Drawing.Point( 4, 22 );
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size( 854, 364 );
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Temperature profile";
			this.tabPage2.Visible = false;
			// 
			// stabilityProfileGrid
			// 
			this.stabilityProfileGrid.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left ) ) );
			this.stabilityProfileGrid.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.stabilityProfileGrid.DefaultRowHeight = 22;
			this.stabilityProfileGrid.Location = new System.Drawing.Point( 6, 10 );
			this.stabilityProfileGrid.Name = "stabilityProfileGrid";
			this.stabilityProfileGrid.OneClickEdit = true;
			this.stabilityProfileGrid.Size = new System.Drawing.Size( 360, 346 );
			this.stabilityProfileGrid.TabIndex = 3;
			// 
			// label40
			// 
			this.label40.Location = new System.Drawing.Point( 376, 10 );
			this.label40.Name = "label40";
			this.label40.Size = new System.Drawing.Size( 176, 14 );
			this.label40.TabIndex = 2;
			this.label40.Text = "Temperature profile graph:";
			// 
			// stabilityProfileGraph
			// 
			this.stabilityProfileGraph.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.stabilityProfileGraph.BackColor = System.Drawing.Color.Black;
			this.stabilityProfileGraph.BoundingRectColor = System.Drawing.Color.White;
			this.stabilityProfileGraph.DrawMajorGridLines = true;
			this.stabilityProfileGraph.ForeColor = System.Drawing.Color.White;
			this.stabilityProfileGraph.Location = new System.Drawing.Point( 376, 26 );
			this.stabilityProfileGraph.MajorGridLineColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ) );
			this.stabilityProfileGraph.MajorTickColor = System.Drawing.Color.White;
			this.stabilityProfileGraph.MinorGridLineColor = System.Drawing.SystemColors.ControlDarkDark;
			this.stabilityProfileGraph.MinorTickColor = System.Drawing.Color.White;
			this.stabilityProfileGraph.Name = "stabilityProfileGraph";
			this.stabilityProfileGraph.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Vertical;
			this.stabilityProfileGraph.PlotPartBackColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ) );
			this.stabilityProfileGraph.Size = new System.Drawing.Size( 474, 330 );
			this.stabilityProfileGraph.TabIndex = 3;
			this.stabilityProfileGraph.TickTextColor = System.Drawing.Color.White;
			this.stabilityProfileGraph.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.stabilityProfileGraph.ZoomRectColor = System.Drawing.Color.White;
			// 
			// signalStabilityLabel
			// 
			this.signalStabilityLabel.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.signalStabilityLabel.Location = new System.Drawing.Point( 9, 10 );
			this.signalStabilityLabel.Name = "signalStabilityLabel";
			this.signalStabilityLabel.RTF = "Waiting for signal stability before initial baseline";
			this.signalStabilityLabel.Size = new System.Drawing.Size( 349, 16 );
			this.signalStabilityLabel.TabIndex = 23;
			this.signalStabilityLabel.WordWrap = true;
			// 
			// label41
			// 
			this.label41.Location = new System.Drawing.Point( 9, 62 );
			this.label41.Name = "label41";
			this.label41.Size = new System.Drawing.Size( 106, 16 );
			this.label41.TabIndex = 26;
			this.label41.Text = "Elapsed time:";
			// 
			// currentTempEdit
			// 
			this.currentTempEdit.AllowFocus = false;
			this.currentTempEdit.EditColor = System.Drawing.SystemColors.Info;
			this.currentTempEdit.DataSetKey = null;
			this.currentTempEdit.Format = "#.0000";
			this.currentTempEdit.Location = new System.Drawing.Point( 129, 38 );
			this.currentTempEdit.Name = "currentTempEdit";
			this.currentTempEdit.ReadOnlyDefault = false;
			this.currentTempEdit.Size = new System.Drawing.Size( 78, 20 );
			this.currentTempEdit.Subscribe = true;
			this.currentTempEdit.TabIndex = 24;
			this.currentTempEdit.TabStop = false;
			this.currentTempEdit.UsePrefix = true;
			this.currentTempEdit.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 1 ) );
			this.currentTempEdit.WantReturn = true;
			this.currentTempEdit.Click += new System.EventHandler( this.currentTempEdit_Click );
			// 
			// label42
			// 
			this.label42.Location = new System.Drawing.Point( 9, 40 );
			this.label42.Name = "label42";
			this.label42.Size = new System.Drawing.Size( 110, 14 );
			this.label42.TabIndex = 25;
			this.label42.Text = "Current temperature:";
			// 
			// elapsedTimeEdit
			// 
			this.elapsedTimeEdit.Format = "#d #h #m #s";
			this.elapsedTimeEdit.Location = new System.Drawing.Point( 129, 60 );
			this.elapsedTimeEdit.Name = "elapsedTimeEdit";
			this.elapsedTimeEdit.ParsePrefix = false;
			this.elapsedTimeEdit.Size = new System.Drawing.Size( 78, 20 );
			this.elapsedTimeEdit.TabIndex = 28;
			this.elapsedTimeEdit.Value = 0;
			// 
			// defineReferenceExpPage
			// 
			this.defineReferenceExpPage.Controls.Add( this.referenceProfilePanel );
			this.defineReferenceExpPage.Controls.Add( this.groupBox4 );
			this.defineReferenceExpPage.Controls.Add( this.label46 );
			this.defineReferenceExpPage.Controls.Add( this.richTextLabel34 );
			this.defineReferenceExpPage.Location = new System.Drawing.Point( 0, 0 );
			this.defineReferenceExpPage.Name = "defineReferenceExpPage";
			this.defineReferenceExpPage.Size = new System.Drawing.Size( 880, 488 );
			this.defineReferenceExpPage.TabIndex = 26;
			this.defineReferenceExpPage.Visible = false;
			// 
			// referenceProfilePanel
			// 
			this.referenceProfilePanel.Controls.Add( this.referenceProfileGraph );
			this.referenceProfilePanel.Controls.Add( this.referenceProfileGrid );
			this.referenceProfilePanel.Controls.Add( this.referenceProfileGraphLabel );
			this.referenceProfilePanel.Location = new System.Drawing.Point( 12, 172 );
			this.referenceProfilePanel.Name = "referenceProfilePanel";
			this.referenceProfilePanel.Size = new System.Drawing.Size( 862, 310 );
			this.referenceProfilePanel.TabIndex = 32;
			this.referenceProfilePanel.Visible = false;
			// 
			// referenceProfileGraph
			// 
			this.referenceProfileGraph.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.referenceProfileGraph.BackColor = System.Drawing.Color.Black;
			this.referenceProfileGraph.BoundingRectColor = System.Drawing.Color.White;
			this.referenceProfileGraph.DrawMajorGridLines = true;
			this.referenceProfileGraph.ForeColor = System.Drawing.Color.White;
			this.referenceProfileGraph.Location = new System.Drawing.Point( 436, 28 );
			this.referenceProfileGraph.MajorGridLineColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ), ( ( int) ( ( ( byte) ( 96 ) ) ) ) );
			this.referenceProfileGraph.MajorTickColor = System.Drawing.Color.White;
			this.referenceProfileGraph.MinorGridLineColor = System.Drawing.SystemColors.ControlDarkDark;
			this.referenceProfileGraph.MinorTickColor = System.Drawing.Color.White;
			this.referenceProfileGraph.Name = "referenceProfileGraph";
			this.referenceProfileGraph.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Vertical;
			this.referenceProfileGraph.PlotPartBackColor = System.Drawing.Color.FromArgb( ( ( int) ( ( ( byte) ( 0 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ), ( ( int) ( ( ( byte) ( 64 ) ) ) ) );
			this.referenceProfileGraph.Size = new System.Drawing.Size( 428, 282 );
			this.referenceProfileGraph.TabIndex = 36;
			this.referenceProfileGraph.TickTextColor = System.Drawing.Color.White;
			this.referenceProfileGraph.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.referenceProfileGraph.ZoomRectColor = System.Drawing.Color.White;
			// 
			// referenceProfileGrid
			// 
			this.referenceProfileGrid.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left ) ) );
			this.referenceProfileGrid.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.referenceProfileGrid.DefaultRowHeight = 22;
			this.referenceProfileGrid.Location = new System.Drawing.Point( 0, 0 );
			this.referenceProfileGrid.Name = "referenceProfileGrid";
			this.referenceProfileGrid.OneClickEdit = true;
			this.referenceProfileGrid.Size = new System.Drawing.Size( 424, 310 );
			this.referenceProfileGrid.TabIndex = 37;
			// 
			// referenceProfileGraphLabel
			// 
			this.referenceProfileGraphLabel.Location = new System.Drawing.Point( 432, 8 );
			this.referenceProfileGraphLabel.Name = "referenceProfileGraphLabel";
			this.referenceProfileGraphLabel.Size = new System.Drawing.Size( 176, 14 );
			this.referenceProfileGraphLabel.TabIndex = 35;
			this.referenceProfileGraphLabel.Text = "Temperature profile graph:";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add( this.browseReferenceButton );
			this.groupBox4.Controls.Add( this.tbRefExperiment );
			this.groupBox4.Location = new System.Drawing.Point( 10, 100 );
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size( 398, 62 );
			this.groupBox4.TabIndex = 31;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Reference experiment name:";
			// 
			// browseReferenceButton
			// 
			this.browseReferenceButton.Location = new System.Drawing.Point( 302, 23 );
			this.browseReferenceButton.Name = "browseReferenceButton";
			this.browseReferenceButton.TabIndex = 1;
			this.browseReferenceButton.Text = "Browse...";
			this.browseReferenceButton.Click += new System.EventHandler( this.browseReferenceButton_Click );
			// 
			// tbRefExperiment
			// 
			this.tbRefExperiment.Location = new System.Drawing.Point( 10, 24 );
			this.tbRefExperiment.Name = "tbRefExperiment";
			this.tbRefExperiment.ReadOnly = true;
			this.tbRefExperiment.Size = new System.Drawing.Size( 280, 20 );
			this.tbRefExperiment.TabIndex = 0;
			this.tbRefExperiment.Text = "";
			// 
			// label46
			// 
			this.label46.Location = new System.Drawing.Point( 10, 40 );
			this.label46.Name = "label46";
			this.label46.Size = new System.Drawing.Size( 384, 48 );
			this.label46.TabIndex = 29;
			this.label46.Text = "If you have previously performed a reference experiment, please enter the name of that experiment. The temperature profile of the reference experiment will be used for this experiment as well.";
			// 
			// richTextLabel34
			// 
			this.richTextLabel34.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel34.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel34.Name = "richTextLabel34";
			this.richTextLabel34.RTF = "Define reference experiment";
			this.richTextLabel34.Size = new System.Drawing.Size( 272, 16 );
			this.richTextLabel34.TabIndex = 28;
			this.richTextLabel34.WordWrap = true;
			// 
			// insertRemoveSamplePage
			// 
			this.insertRemoveSamplePage.Controls.Add( this.insertRemoveLabel );
			this.insertRemoveSamplePage.Controls.Add( this.insertRemoveSignals );
			this.insertRemoveSamplePage.Controls.Add( this.insertRemoveTitle );
			this.insertRemoveSamplePage.Location = new System.Drawing.Point( 0, 0 );
			this.insertRemoveSamplePage.Name = "insertRemoveSamplePage";
			this.insertRemoveSamplePage.Size = new System.Drawing.Size( 880, 488 );
			this.insertRemoveSamplePage.TabIndex = 27;
			this.insertRemoveSamplePage.Visible = false;
			// 
			// insertRemoveLabel
			// 
			this.insertRemoveLabel.Location = new System.Drawing.Point( 10, 40 );
			this.insertRemoveLabel.Name = "insertRemoveLabel";
			this.insertRemoveLabel.Size = new System.Drawing.Size( 440, 48 );
			this.insertRemoveLabel.TabIndex = 61;
			this.insertRemoveLabel.Text = "Please lower sample ampoule(s) into measuring position according to standard procedure. When all samples are inserted press Done to continue the experiment.";
			// 
			// insertRemoveSignals
			// 
			this.insertRemoveSignals.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.insertRemoveSignals.Location = new System.Drawing.Point( 10, 90 );
			this.insertRemoveSignals.Name = "insertRemoveSignals";
			this.insertRemoveSignals.Size = new System.Drawing.Size( 862, 390 );
			this.insertRemoveSignals.TabIndex = 62;
			// 
			// insertRemoveTitle
			// 
			this.insertRemoveTitle.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.insertRemoveTitle.Location = new System.Drawing.Point( 10, 10 );
			this.insertRemoveTitle.Name = "insertRemoveTitle";
			this.insertRemoveTitle.RTF = "Insert sample";
			this.insertRemoveTitle.Size = new System.Drawing.Size( 349, 16 );
			this.insertRemoveTitle.TabIndex = 24;
			this.insertRemoveTitle.WordWrap = true;
			// 
			// timer
			// 
			this.timer.Interval = 500;
			this.timer.Tick += new System.EventHandler( this.timer_Tick );
			// 
			// donePage
			// 
			this.donePage.Controls.Add( this.subscriberCheckbox1 );
			this.donePage.Controls.Add( this.richTextLabel15 );
			this.donePage.Controls.Add( this.richTextLabel16 );
			this.donePage.Location = new System.Drawing.Point( 0, 0 );
			this.donePage.Name = "donePage";
			this.donePage.Size = new System.Drawing.Size( 880, 488 );
			this.donePage.TabIndex = 28;
			this.donePage.Visible = false;
			// 
			// subscriberCheckbox1
			// 
			this.subscriberCheckbox1.DataSetKey = "wizSettings.doNotOpenResults";
			this.subscriberCheckbox1.Location = new System.Drawing.Point( 10, 70 );
			this.subscriberCheckbox1.Name = "subscriberCheckbox1";
			this.subscriberCheckbox1.ReadOnlyDefault = false;
			this.subscriberCheckbox1.Size = new System.Drawing.Size( 186, 23 );
			this.subscriberCheckbox1.Subscribe = true;
			this.subscriberCheckbox1.TabIndex = 6;
			this.subscriberCheckbox1.Text = "Do not open created results files";
			this.subscriberCheckbox1.ThreeState = true;
			this.subscriberCheckbox1.ValueTransfer = ( (GaltaVan.LabAssistant.UI.ValueTransfer) ( 0 ) );
			// 
			// richTextLabel15
			// 
			this.richTextLabel15.HorizontalVisible = ( (GaltaVan.UI.ScrollBarVisible) ( 0 ) );
			this.richTextLabel15.Location = new System.Drawing.Point( 10, 40 );
			this.richTextLabel15.Name = "richTextLabel15";
			this.richTextLabel15.RTF = "Press \"Finish\" to create results file(s) for this experiment.";
			this.richTextLabel15.Size = new System.Drawing.Size( 290, 24 );
			this.richTextLabel15.TabIndex = 7;
			this.richTextLabel15.VerticalVisible = ( (GaltaVan.UI.ScrollBarVisible) ( 0 ) );
			this.richTextLabel15.WordWrap = true;
			// 
			// richTextLabel16
			// 
			this.richTextLabel16.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel16.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel16.Name = "richTextLabel16";
			this.richTextLabel16.RTF = "Done";
			this.richTextLabel16.Size = new System.Drawing.Size( 33, 16 );
			this.richTextLabel16.TabIndex = 8;
			this.richTextLabel16.WordWrap = true;
			// 
			// NonIsothermalAmpouleWizardForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 880, 528 );
			this.Controls.Add( this.welcomePage2 );
			this.Controls.Add( this.defineReferenceExpPage );
			this.Controls.Add( this.defineProfilePage );
			this.Controls.Add( this.decideAboutBaselinesPage );
			this.Controls.Add( this.defineSignalConditionsPage );
			this.Controls.Add( this.insertRemoveSamplePage );
			this.Controls.Add( this.waitForSignalStabilityPage );
			this.Controls.Add( this.signalAndProfilePage );
			this.Controls.Add( this.obsoleteSettingInitialPage );
			this.Controls.Add( this.donePage );
			this.Name = "NonIsothermalAmpouleWizardForm";
			this.Text = "NonIsothermalAmpouleWizardForm";
			this.Controls.SetChildIndex( this.donePage, 0 );
			this.Controls.SetChildIndex( this.obsoleteSettingInitialPage, 0 );
			this.Controls.SetChildIndex( this.signalAndProfilePage, 0 );
			this.Controls.SetChildIndex( this.waitForSignalStabilityPage, 0 );
			this.Controls.SetChildIndex( this.insertRemoveSamplePage, 0 );
			this.Controls.SetChildIndex( this.defineSignalConditionsPage, 0 );
			this.Controls.SetChildIndex( this.decideAboutBaselinesPage, 0 );
			this.Controls.SetChildIndex( this.defineProfilePage, 0 );
			this.Controls.SetChildIndex( this.defineReferenceExpPage, 0 );
			this.Controls.SetChildIndex( this.welcomePage2, 0 );
			this.decideAboutBaselinesPage.ResumeLayout( false );
			this.defineProfilePage.ResumeLayout( false );
			this.welcomePage2.ResumeLayout( false );
			this.obsoleteSettingInitialPage.ResumeLayout( false );
			this.panel1.ResumeLayout( false );
			this.conditionsGroup.ResumeLayout( false );
			this.signalAndProfilePage.ResumeLayout( false );
			this.tabControl2.ResumeLayout( false );
			this.tabPage10.ResumeLayout( false );
			this.defineSignalConditionsPage.ResumeLayout( false );
			this.intermediateStabilityPanel.ResumeLayout( false );
			this.initialStabilityPanel.ResumeLayout( false );
			this.waitForSignalStabilityPage.ResumeLayout( false );
			this.tabControl1.ResumeLayout( false );
			this.tabPage1.ResumeLayout( false );
			this.tabPage2.ResumeLayout( false );
			this.defineReferenceExpPage.ResumeLayout( false );
			this.referenceProfilePanel.ResumeLayout( false );
			this.groupBox4.ResumeLayout( false );
			this.insertRemoveSamplePage.ResumeLayout( false );
			this.donePage.ResumeLayout( false );
			this.ResumeLayout( false );

		}

		#endregion

		/// <summary>
		/// Shared with the wizard; the source of the profile, iterator state, reference data and
		/// signal display states used throughout the form.
		/// </summary>
		private NonIsothermalAmpouleWizardClientCache clientCache;

		/// <summary>
		/// The signal control currently in the Signal tab. It is owned by this form and disposed
		/// when replaced or when the shared page is left.
		/// </summary>
		private Control currentSignalControl;

		private System.Windows.Forms.TabControl tabControl2;

		private System.Windows.Forms.TabPage tabPage10;

		private System.Windows.Forms.Label label32;

		private RichTextLabel signalStabilityLabel;

		private System.Windows.Forms.Label label41;

		private SubscriberEdit currentTempEdit;

		private System.Windows.Forms.Label label42;

		private FormattedEdit elapsedTimeEdit;

		private GridControl signalAndProfileGrid;

		private PlotControl signalAndProfilePlot;

		private Label signalAndProfilePlotLabel;

		/// <summary>
		/// Starts true to match the designer layout, where the initial stability panel is visible.
		/// </summary>
		private bool initialStabilityVisible = true;

		#region Basic Page controls

		private System.Windows.Forms.TabPage signalTabPage;

		private GaltaVan.UI.Plots.PlotControl initialBaselineWaitPlot;

		private SubscriberCheckbox autoStartCheckBox;

		private SubscriberCheckbox autoStartAfterCheckBox;

		private System.Windows.Forms.GroupBox conditionsGroup;

		private SubscriberCheckbox checkBox1;

		private SubscriberEdit formattedEdit2;

		private SubscriberCheckbox checkBox2;

		private SubscriberEdit formattedEdit3;

		private SubscriberCheckbox checkBox3;

		private SubscriberEdit formattedEdit5;

		private SubscriberEdit formattedEdit6;

		private SubscriberCheckbox checkBox4;

		private SubscriberCheckbox checkBox5;

		private SubscriberEdit formattedEdit7;

		/// <summary>
		/// Container that owns the timer; it is disposed in Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components;
		#endregion

		#region Run Page controls

		private SubscriberEdit signalAndProfileCurrTempEdit;

		#endregion

		#region Define Signal Stability Page controls

		private RichTextLabel richTextLabel31;

		private System.Windows.Forms.TabControl tabControl1;

		private System.Windows.Forms.TabPage tabPage1;

		private GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl signalStabilityShowSignalsControl;

		private GaltaVan.LabAssistant.Experiments.Controllers.SignalConditionsFitControl signalConditionsFitControl;

		private System.Windows.Forms.TabPage tabPage2;

		private GridControl stabilityProfileGrid;

		private Label label40;

		private PlotControl stabilityProfileGraph;

		private WizardPage decideAboutBaselinesPage;

		private RichTextLabel richTextLabel26;

		private WizardPage defineProfilePage;

		private PlotControl defineProfilePlot;

		private GridControl defineProfileGrid;

		private Label defineProfilePlotLabel;

		private RichTextLabel richTextLabel27;

		private WizardPage welcomePage2;

		private System.Windows.Forms.PictureBox pictureBox2;

		private System.Windows.Forms.Label label26;

		private RichTextLabel richTextLabel28;

		private SubscriberEdit subscriberEdit8;

		private SubscriberEdit subscriberEdit9;

		private System.Windows.Forms.Label label27;

		private System.Windows.Forms.Label label28;

		private System.Windows.Forms.Label label29;

		private SubscriberEdit totalTime;

		private RichTextLabel titleLabel;

		private System.Windows.Forms.Panel panel1;

		private WizardPage obsoleteSettingInitialPage;

		private Label timeLabel;

		private FormattedEdit timeEdit;

		private WizardPage signalAndProfilePage;

		private RichTextLabel signalAndProfileLabel;

		private WizardPage defineSignalConditionsPage;

		private WizardPage waitForSignalStabilityPage;

		private SubscriberCheckbox wantIntermediateStabilityCheckbox;

		private WizardPage defineReferenceExpPage;

		private Panel referenceProfilePanel;

		private PlotControl referenceProfileGraph;

		private GridControl referenceProfileGrid;

		private Label referenceProfileGraphLabel;

		private Button browseReferenceButton;

		private GroupBox groupBox4;

		private Label label46;

		private RichTextLabel richTextLabel34;

		private Panel initialStabilityPanel;

		private Label label52;

		private Panel intermediateStabilityPanel;

		private Label label53;

		private SubscriberCheckbox wantInitialStabilityCheckbox;

		private BaselineSelectControl initialBaselineSelectControl;

		private BaselineSelectControl finalBaselineSelectControl;

		private BaselineSelectControl intermediateBaselineSelectControl;

		private SignalStabilityControl intermediateSignalStabilityControl;

		private SignalStabilityControl initialSignalStabilityControl;

		/// <summary>
		/// Drives UpdateTime; only InitSignalAndProfilePage starts it, and ShowPage stops it.
		/// </summary>
		private Timer timer;

		#region Step profile

		//Step profile:
		private TemperatureProfileMatrix tempProfileMatrix;

		/// <summary>
		/// Same data as the plot's profile curve, kept so iterator_StateChanged can update it.
		/// </summary>
		TemperatureProfilePlotDataArray tempProfilePlotDataArray;

		#endregion // Step profile

		#endregion // Define Signal Stability Page controls

		#region Done Page

		private WizardPage donePage;

		private SubscriberCheckbox subscriberCheckbox1;

		private RichTextLabel richTextLabel15;

		private RichTextLabel richTextLabel16;

		#endregion // Done Page

		private WizardPage insertRemoveSamplePage;

		private Label insertRemoveLabel;

		private GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl insertRemoveSignals;

		private RichTextLabel insertRemoveTitle;

		private System.Windows.Forms.TextBox tbRefExperiment;

		private SubscriberCheckbox coaxCalorimetersCheckbox;

		/// <summary>
		/// Used to log a started run that has no temperature table.
		/// </summary>
		private static ILogger dbgLogger = LoggerManager.GetLogger( typeof( NonIsothermalAmpouleWizardForm ) );

		/// <summary>
		/// Profile edits only affect the buttons while the cache reports the define-profile page as
		/// current.
		/// </summary>
		private void clientCache_ProfileChanged( object sender, EventArgs e )
		{
			if ( clientCache.CurrentPage == (int) NonIsothermalAmpouleWizardPage.DefineTemperatureProfile )
			{
				UpdateWizardButtons();
			}
		}
	}
}
