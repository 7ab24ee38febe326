/*
 * Drives the pages of the ampoule calorimetry wizard. It chooses the Next-button texts for each
 * page, fills each waiting page's signal plot with a shared time-marker overlay, and shows live
 * countdowns. All experiment state is read through the client cache fetched in the constructor;
 * the form only displays it and opens the main-duration dialog. Every page change stops the single
 * 500 ms timer, and only the countdown pages restart it; each tick refreshes the field that
 * belongs to the current page. A handler on the planned main duration stays attached only while
 * the form is shown and the experiment is running, and it decides which of two main-section panels
 * is visible.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
    public class AmpouleWizardForm : CalorimetricExperimentWizardForm, IDisplayStateListener
    {
        /// <summary>
        /// Page identifiers that the Next-button properties, ShowPage, OnSelectedPageChanging and
        /// the timer compare against the current or incoming page id.
        /// </summary>
        private const int ABOUT_START = 3;
        private const int WELCOME = 6;
        private const int NO_INITIAL_BASELINE = 8;
        private const int REMOVE_SAMPLE = 16;
        private const int LOWER_SAMPLE_INTO_EQUILIBRATION = 112;
        private const int WAIT_FOR_EQUILIBRATION = 113;
        private const int LOWER_SAMPLE_INTO_MEASURE = 114;
        private const int WAIT_FOR_SIGNAL_CORRECT = 115;
        private const int MAIN_SECTION = 116;
        private const int ADJUST_BASELINE_TIMES = 117;
        private const int ADJUST_MAIN_SECTION_TIMES = 118;

        private WizardPage welcomePage;
        private WizardPage initialBaselineSelectMultiPage;
        private WizardPage lowerIntoEquilibrationPage;
        private WizardPage waitForEqulibrationPage;
        private WizardPage lowerIntoMeasuringPage;
        private WizardPage waitForSignalCorrectPage;
        private WizardPage experimentPage;
        private WizardPage finalBaselineSelectPage;
        private WizardPage donePage;
        private Label label38;
        private RichTextLabel richTextLabel21;
        private PictureBox pictureBox1;
		private SubscriberCheckbox subscriberCheckbox1; 
        private RichTextLabel richTextLabel14;
        private Panel preparePanel;
        private RichTextLabel prepareLabel;
        private Panel panel2;
        private RichTextLabel richTextLabel5;
        private RichTextLabel richTextLabel15;
        private RichTextLabel richTextLabel16;
		private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created in InitializeComponent with a 500 ms interval and owned by the components
        /// container; it drives every countdown on the form.
        /// </summary>
        protected System.Windows.Forms.Timer timer;
        private RichTextLabel richTextLabel30;
        private Label label37;
        private Label label36;
        private RichTextLabel richTextLabel19;
        private RichTextLabel richTextLabel17;
        private FormattedEdit eqTimeLeft;
        private RichTextLabel richTextLabel18;
        private RichTextLabel richTextLabel20;
        private FormattedEdit mainTimeLeft;
        private Label label45;
        private Label mainTimeLeftLabel;
        private RichTextLabel richTextLabel25;
        private RichTextLabel richTextLabel24;
        private RichTextLabel richTextLabel3;
        private RichTextLabel richTextLabel4;
        private RichTextLabel richTextLabel7;
        private GaltaVan.UI.Layouts.GridFlowLayout normalizeLayout;
        private SubscriberCheckbox sampleLoweredCheckbox;
        private WizardPage removeSamplePage;
        private RichTextLabel richTextLabel11;
        private WizardPage mainDurationPage;
        private Label label2;
        private Label label1;
        private RichTextLabel richTextLabel12;
        private Label label5;
        private SubscriberEdit subscriberEdit1;
        private Panel panelEditMainDurationRunning;
        private Button buttonEditMainDurationRunning;
        private Label label3;
        private FormattedEdit editMainTimeLeftRunning;
        private Panel panelSpecifyMainDurationRunning;
        private Button buttonSpecifyMainDurationRunning;
        private BaselineSelectControl initialBaselineSelectControl;
        private ShowSignalsControl lowerEqulibrationSignals;
        private ShowSignalsControl eqWaitSignals;
        private ShowSignalsControl signalCorrectSignals;
        private ShowSignalsControl lowerMeasuringSignals;
        private BaselineSelectControl finalBaselineSelect;
        private ShowSignalsControl mainSignals;

        /// <summary>
        /// Cache shared with the wizard controller. It supplies settings, controller data, time
        /// markers, signal display states and the remaining-time queries. It stays null when the
        /// form is built without a wizard.
        /// </summary>
        private AmpouleWizardClientCache clientCache;
        /// <summary>
        /// A single plot entry for the time markers, drawn in cyan and not selectable. The same
        /// instance is added to each signal plot when its page is entered.
        /// </summary>
        private TablePlotter.PlotEntry timeMarkersEntry;

        #region Helper class
          
        /// <summary>
        /// Plot data source with exactly one point: its X value is the stored main-section start
        /// and its label is the localized experiment-start string.
        /// </summary>
        private class MainStartPlotDataArray : PlotDataArray
        {
            private static string expStartStr =
                LabAssistantResources.GetDefaultString("experimentStart");

            private double mainStart;

            /// <summary>
            /// Stores the new X value and calls DataChanged so that any plot reading this array
            /// redraws with it.
            /// </summary>
            public void setMainStart( double mainStart )
            {
                this.mainStart = mainStart;
                DataChanged();
            }

            public override int getNumData()
            {
                return 1;
            }

            public override PlotDataType[] getDataTypes()
            {
                PlotDataType[] plotDataTypes = new PlotDataType[2];
                plotDataTypes[0] = PlotDataType.X;
                plotDataTypes[1] = PlotDataType.Label;
                return plotDataTypes;
            }

            /// <summary>
            /// pos is not used, because there is only one entry. Slot 0 receives the value and slot
            /// 1 the label, in the same order that getDataTypes declares.
            /// </summary>
            public override bool getDataAt( int pos, PlotData plotData )
            {
                plotData.entries[0].val = mainStart;
                plotData.entries[1].data = expStartStr;
                return false;
            }
        }

        #endregion

        public AmpouleWizardForm( AmpouleWizard ampouleWizard ) : base( ampouleWizard )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            
            // The parameterless constructor passes null here, so the designer gets only the
            // controls. Page ids, the cache and the marker entry are left unset.
            if ( ampouleWizard != null )
            {
                // These ids link the designer-built pages to the ids the wizard navigates by.
                welcomePage.Id = 105;
                initialBaselineSelectMultiPage.Id = 111;
                mainDurationPage.Id = 119;
                lowerIntoEquilibrationPage.Id = 112;
                waitForEqulibrationPage.Id = 113;
                lowerIntoMeasuringPage.Id = 114;
                waitForSignalCorrectPage.Id = 115;
                experimentPage.Id = 116;
                finalBaselineSelectPage.Id = 117;
                donePage.Id = 11;
                removeSamplePage.Id = 16;

                // The manager returns the cache registered for this wizard. The cast throws if
                // that cache is not the ampoule-specific type.
                clientCache = ( AmpouleWizardClientCache )ExperimentControllerClientManager.GetClientCache( ampouleWizard );

                // Built once here from the cache's marker vector; every signal control then
                // receives this same entry.
                timeMarkersEntry = TablePlotter.CreateEventVectorPlotEntry( clientCache.TimeMarkers, null,
                    Color.Cyan );
                timeMarkersEntry.IsSelectable = false;

            }
        }

        public AmpouleWizardForm() : this( null )
        {

        }

        /// <summary>
        /// Rebuilds the marker entry from the cache's current TimeMarkers before the base handler
        /// runs. Plots initialised after the transfer therefore receive the new entry, not the one
        /// built in the constructor.
        /// </summary>
        protected override void OnExperimentTransferred( )
        {
            timeMarkersEntry = TablePlotter.CreateEventVectorPlotEntry( clientCache.TimeMarkers, null,
                Color.Cyan );
            timeMarkersEntry.IsSelectable = false;
            base.OnExperimentTransferred( );
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected VectorValue TimeMarkers
        {
            get
            {
                return clientCache.TimeMarkers;
            }
        }

        protected double GetEquilibrationTimeLeft()
        {
            return clientCache.Wizard.getEquilibrationTimeLeft( );
        }

        protected double GetSignalCorrectTimeLeft()
        {
            return clientCache.Wizard.getSignalCorrectTimeLeft( );
        }

        protected DoubleEx GetMainTimeLeft( )
        {
            return clientCache.Wizard.GetMainTimeLeft();
        }

        /// <summary>
        /// Scans the time markers in order and returns the first data set whose markerId equals id.
        /// If no entry matches, the result is null. Example: markers with ids 3 and 7 return the
        /// second entry for id 7 and null for id 5.
        /// </summary>
        protected DataSet GetTimeMarker( int id )
        {
            VectorValue timeMarkers = TimeMarkers;
            AcquiredLock acquiredWriteLock;
            // The lock is taken before the try block. The finally block releases it on the early
            // return, on a normal exit and after a caught exception.
            acquiredWriteLock = timeMarkers.Lock( 1 );
            try
            {
                for ( int i = 0; i < timeMarkers.Count; i++ )
                {
                    DataSet dataSet = ( DataSet )( timeMarkers[ i ] );
                    if ( dataSet.getRawInteger( "markerId" ) == id )
                    {
                        return dataSet;
                    }
                }
            }
            catch ( DataSetException e )
            {
                // A DataSetException from reading markerId is reported through
                // Unexpected.exception, and the method then falls through to return null.
                Unexpected.exception( e );
            }
            finally
            {
                acquiredWriteLock.Unlock( );
            }    
            return null;
        }

        [Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public override string NextConfirmationMessage
        {
            get
            {
                // Only the main-section page asks for confirmation before Next; every other page
                // uses the base message.
                int currentPage = CurrentPage;

                if( currentPage == MAIN_SECTION )
                {
                    return "Are you sure you that you want to end the main section of the experiment?";
                }

                return base.NextConfirmationMessage;
            }
        }

         [Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public override string NextDescription
        {
            get
            {
                int currentPage = CurrentPage;

                // On the welcome page the description explains that Next both starts the
                // experiment and begins the initial baseline.
                if( currentPage == WELCOME )
                {
                    return "Click to start experiment and collect initial baseline";
                }

                return base.NextDescription;
            }
        }

        [Browsable( false ), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public override string NextText
        {
            get
            {
                int currentPage = CurrentPage;

                // Pages that share a step share a text. Both lowering pages show the "mark" text,
                // both waiting pages offer to skip the wait and mark, and ids not listed fall back
                // to the base text.
                switch( currentPage )
                {
                    case WELCOME:
                        return "Manual baseline start";
                    case NO_INITIAL_BASELINE:
                        return "Manual baseline start";
                    case ABOUT_START:
                        return LabAssistantResources.GetDefaultString( "start" );
                    case LOWER_SAMPLE_INTO_EQUILIBRATION:
                    case LOWER_SAMPLE_INTO_MEASURE:
                        return LabAssistantResources.GetDefaultString( "mark" );
                    case WAIT_FOR_EQUILIBRATION:
                    case WAIT_FOR_SIGNAL_CORRECT:
                        return "Skip wait and mark";
                    case MAIN_SECTION:
                        return LabAssistantResources.GetDefaultString( "endMain" );
                    case ADJUST_BASELINE_TIMES:
                    case REMOVE_SAMPLE:
                        return LabAssistantResources.GetDefaultString( "next>>" );
                    default:
                        return base.NextText;
                }
            }
        }
       

        
        protected override Control CreateAboutToStartPage()
        {
            string startText;
            BooleanValue sampleLoweredValue = null;

            DataSet wizardSettings = clientCache.WizardSettings;

            // Without an initial baseline the sample may already be inside, so the page receives
            // the sampleLowered value and lets the user record that. With a baseline the value
            // stays null and the text forbids inserting a sample. The as-cast also yields null if
            // the setting is not a BooleanValue.
            if ( !wizardSettings.getRawBoolean( "initialBaseline.wantBaseline" ) )
            {
                startText = "You have entered all the necessary information to start the experiment. Before " +
                    "pressing {\\i Start} make sure that you have prepared the calorimeter(s) with a " +
                    "reference ampoule. If you have already inserted the sample ampoule into the calorimeter, " +
                    "make sure that you indicate that in the checkbox below.";
                sampleLoweredValue = WizardSettings.getValue( "sampleLowered" ) as BooleanValue;
            }
            else
            {
                startText = "You have entered all the necessary information to start the experiment. Before " +
                    "pressing {\\i Start} make sure that you have prepared the calorimeter(s) with a " +
                    "reference ampoule and that you have not inserted a sample into the measuring side.";
            }
            return new AboutToStartPage( startText, sampleLoweredValue );
        }

        /// <summary>
        /// The adjust-main-times page is not a designer page; a fresh AwAdjustTimesPage is built
        /// from the cache each time it is requested. All other ids go to the base wizard.
        /// </summary>
        public override void ShowPage( int pageId, WizardDirection direction )
        {
            switch( pageId )
            {
                case ADJUST_MAIN_SECTION_TIMES:
                    {
                        ShowPage( new AwAdjustTimesPage( clientCache ), true );
                        break;
                    }
                default:
                    {
                        base.ShowPage( pageId, direction );
                        break;
                    }
            }
        }

        protected override void OnSelectedPageChanging( SelectedPageChangingEventArgs e )
        {
            // Stopping the timer first means that leaving any page ends its countdown. Only the
            // three countdown cases below turn the timer back on.
            timer.Enabled = false;

            // A null new page leaves the id at -1, which matches no case, so the timer stays off.
            int newPageId = -1;
            if( e.NewPage != null )
            {
                newPageId = e.NewPage.Id;
            }

            switch( newPageId )
            {
                case LOWER_SAMPLE_INTO_EQUILIBRATION:
                {
                    // Each signal control is reinitialised on entry with the cache's stability
                    // display state and the shared marker entry. Only the main section uses
                    // MainShowSignalsState instead.
                    lowerEqulibrationSignals.Init( clientCache, clientCache.StabilityShowSignalsState );
                    lowerEqulibrationSignals.AddAdditionalEntry(timeMarkersEntry );
                    break;
                }
                case WAIT_FOR_EQUILIBRATION:
                {
                    eqWaitSignals.Init( clientCache, clientCache.StabilityShowSignalsState );
                    eqWaitSignals.AddAdditionalEntry( timeMarkersEntry );
                    timer.Enabled = true;

                    // The field is set here so that it is correct before the first tick, which
                    // arrives 500 ms later.
                    eqTimeLeft.Value = GetEquilibrationTimeLeft();
                    break;
                }
                case LOWER_SAMPLE_INTO_MEASURE:
                {
                    lowerMeasuringSignals.Init( clientCache, clientCache.StabilityShowSignalsState );
                    lowerMeasuringSignals.AddAdditionalEntry( timeMarkersEntry );
                    break;
                }
                case WAIT_FOR_SIGNAL_CORRECT:
                {
                    signalCorrectSignals.Init( clientCache, clientCache.StabilityShowSignalsState );
                    signalCorrectSignals.AddAdditionalEntry( timeMarkersEntry );
                    // The tick handler runs once before the timer is enabled, so the countdown
                    // field is filled without waiting for the first interval.
                    timer_timer( timer, EventArgs.Empty );
                    timer.Enabled = true;

                    break;
                }
                case MAIN_SECTION:
                {
                    mainSignals.Init( clientCache, clientCache.MainShowSignalsState );
                    mainSignals.AddAdditionalEntry( timeMarkersEntry );
                    // Re-evaluates the main-duration subscription on entering the main section,
                    // which also refreshes the panel when the handler is newly attached.
                    UpdateSubscription();
                    timer_timer( timer, EventArgs.Empty );
                    timer.Start();
                    break;
                }
            }
        }

        private void UpdateSubscription()
        {
            // Subscribing is wanted only while the form is shown and the experiment state is
            // Running.
            bool isSubscribing = isShown && clientCache.ExperimentState == ExperimentState.Running;

            // Acting only when the wanted state differs from the recorded one means the handler is
            // added at most once and removed only after it was added.
            if( isSubscribing != this.isSubscribing )
            {
                if( isSubscribing )
                {
                    clientCache.ControllerData.getValue( "settings.durationMain" ).ValueChanged.AddMainThread( new ValueChangedEventHandler( durationMain_ValueChanged ) );
                    // The panel is refreshed at once, because the planned duration may have
                    // changed while no handler was attached.
                    UpdateMainDurationPanel( );
                }
                else
                {
                    clientCache.ControllerData.getValue( "settings.durationMain" ).ValueChanged.Remove( new ValueChangedEventHandler( durationMain_ValueChanged ) );
                }

                this.isSubscribing = isSubscribing;
            }
        }

        /// <summary>
        /// isShown follows OnShow and OnHide; isSubscribing records whether the duration handler is
        /// currently attached.
        /// </summary>
        bool isShown = false;
        bool isSubscribing = false;

        public override void OnShow()
        {
            base.OnShow();
            // The flag is set after base.OnShow, so the subscription check sees the form as shown.
            this.isShown = true;
            UpdateSubscription();
            UpdateMainDurationPanel();
        }

        public override void OnHide()
        {
            // The flag is cleared before base.OnHide, so the handler is detached before the base
            // hide logic runs.
            this.isShown = false;
            UpdateSubscription();
            base.OnHide();
        }

        private void UpdateMainDurationPanel( )
        {
            // Exactly one of the two panels is visible. A valid planned duration shows the
            // time-left field with an Edit button; an invalid one shows only the Specify button.
            DoubleEx mainDurationPlanned = clientCache.ControllerData.GetFloat( "settings.durationMain" );
            panelEditMainDurationRunning.Visible = mainDurationPlanned.Valid;
            panelSpecifyMainDurationRunning.Visible = !mainDurationPlanned.Valid;    
        }

        private void durationMain_ValueChanged( object sender, ValueChangedEventArgs e )
        {
            UpdateMainDurationPanel( );
        }


        /// <summary>
        /// Runs on each 500 ms tick and is also called directly on page entry. It updates only the
        /// field of the page that CurrentPage reports.
        /// </summary>
        private void timer_timer(object source, System.EventArgs e)
        {
            int currentPage = CurrentPage;

            switch( currentPage )
            {
                case WAIT_FOR_EQUILIBRATION:
                {
                    eqTimeLeft.Value = GetEquilibrationTimeLeft();
                    break;
                }
                case WAIT_FOR_SIGNAL_CORRECT:
                {
                    double timeLeft = GetSignalCorrectTimeLeft();
                    // A time left of zero or less is shown as 0 and stops the timer. For example,
                    // -1.5 is displayed as 0, and ticks stop until the page is entered again.
                    if( timeLeft > 0 )
                    {
                        mainTimeLeft.Value = timeLeft;
                    }
                    else
                    {
                        mainTimeLeft.Value = 0;
                        timer.Stop();
                    }
                    break;
                }
                case MAIN_SECTION:
                {
                    // The DoubleEx is passed unchanged through ValueEx, so an invalid remaining
                    // time reaches the field as it is.
                    DoubleEx timeLeft = GetMainTimeLeft();
                    editMainTimeLeftRunning.ValueEx = timeLeft;
                    break;
                }
            }
        }
            

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components owns the timer, so disposing it also disposes the timer before the base
			// form cleans up.
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent( ) {
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AmpouleWizardForm));
			this.welcomePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.label38 = new System.Windows.Forms.Label();
			this.richTextLabel21 = new GaltaVan.UI.RichTextLabel();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.initialBaselineSelectMultiPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.initialBaselineSelectControl = new GaltaVan.LabAssistant.Experiments.Controllers.BaselineSelectControl();
			this.richTextLabel14 = new GaltaVan.UI.RichTextLabel();
			this.lowerIntoEquilibrationPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.preparePanel = new System.Windows.Forms.Panel();
			this.lowerEqulibrationSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.prepareLabel = new GaltaVan.UI.RichTextLabel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.richTextLabel5 = new GaltaVan.UI.RichTextLabel();
			this.waitForEqulibrationPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.eqWaitSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.label37 = new System.Windows.Forms.Label();
			this.label36 = new System.Windows.Forms.Label();
			this.richTextLabel19 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel17 = new GaltaVan.UI.RichTextLabel();
			this.eqTimeLeft = new GaltaVan.UI.FormattedEdit();
			this.lowerIntoMeasuringPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.lowerMeasuringSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.richTextLabel18 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel20 = new GaltaVan.UI.RichTextLabel();
			this.waitForSignalCorrectPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.signalCorrectSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.mainTimeLeft = new GaltaVan.UI.FormattedEdit();
			this.label45 = new System.Windows.Forms.Label();
			this.mainTimeLeftLabel = new System.Windows.Forms.Label();
			this.richTextLabel25 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel24 = new GaltaVan.UI.RichTextLabel();
			this.experimentPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.panelEditMainDurationRunning = new System.Windows.Forms.Panel();
			this.buttonEditMainDurationRunning = new System.Windows.Forms.Button();
			this.editMainTimeLeftRunning = new GaltaVan.UI.FormattedEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
			this.panelSpecifyMainDurationRunning = new System.Windows.Forms.Panel();
			this.buttonSpecifyMainDurationRunning = new System.Windows.Forms.Button();
			this.mainSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.finalBaselineSelectPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.finalBaselineSelect = new GaltaVan.LabAssistant.Experiments.Controllers.BaselineSelectControl();
			this.richTextLabel7 = new GaltaVan.UI.RichTextLabel();
			this.donePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.richTextLabel15 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel16 = new GaltaVan.UI.RichTextLabel();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.normalizeLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.sampleLoweredCheckbox = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.richTextLabel30 = new GaltaVan.UI.RichTextLabel();
			this.removeSamplePage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.richTextLabel11 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel12 = new GaltaVan.UI.RichTextLabel();
			this.mainDurationPage = new GaltaVan.LabAssistant.UI.WizardPage();
			this.label5 = new System.Windows.Forms.Label();
			this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.welcomePage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.initialBaselineSelectMultiPage.SuspendLayout();
			this.lowerIntoEquilibrationPage.SuspendLayout();
			this.preparePanel.SuspendLayout();
			this.panel2.SuspendLayout();
			this.waitForEqulibrationPage.SuspendLayout();
			this.lowerIntoMeasuringPage.SuspendLayout();
			this.waitForSignalCorrectPage.SuspendLayout();
			this.experimentPage.SuspendLayout();
			this.panelEditMainDurationRunning.SuspendLayout();
			this.panelSpecifyMainDurationRunning.SuspendLayout();
			this.finalBaselineSelectPage.SuspendLayout();
			this.donePage.SuspendLayout();
			this.removeSamplePage.SuspendLayout();
			this.mainDurationPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// welcomePage
			// 
			this.welcomePage.Controls.Add(this.label38);
			this.welcomePage.Controls.Add(this.richTextLabel21);
			this.welcomePage.Controls.Add(this.pictureBox1);
			this.welcomePage.Location = new System.Drawing.Point(0, 0);
			this.welcomePage.Name = "welcomePage";
			this.welcomePage.Size = new System.Drawing.Size(874, 470);
			this.welcomePage.TabIndex = 4;
			this.welcomePage.Visible = false;
			// 
			// label38
			// 
			this.label38.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.label38.Location = new System.Drawing.Point(160, 10);
			this.label38.Name = "label38";
			this.label38.Size = new System.Drawing.Size(458, 22);
			this.label38.TabIndex = 5;
			this.label38.Text = "Welcome to the ampoule experiment wizard";
			// 
			// richTextLabel21
			// 
			this.richTextLabel21.Location = new System.Drawing.Point(160, 40);
			this.richTextLabel21.Name = "richTextLabel21";
			this.richTextLabel21.RTF = "This wizard is used to run an ampoule experiment.\\par\\par";
			this.richTextLabel21.Size = new System.Drawing.Size(364, 82);
			this.richTextLabel21.TabIndex = 4;
			this.richTextLabel21.WordWrap = true;
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.White;
			this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(154, 470);
			this.pictureBox1.TabIndex = 6;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Text = "pictureBox1";
			// 
			// initialBaselineSelectMultiPage
			// 
			this.initialBaselineSelectMultiPage.Controls.Add(this.initialBaselineSelectControl);
			this.initialBaselineSelectMultiPage.Controls.Add(this.richTextLabel14);
			this.initialBaselineSelectMultiPage.Location = new System.Drawing.Point(0, 0);
			this.initialBaselineSelectMultiPage.Name = "initialBaselineSelectMultiPage";
			this.initialBaselineSelectMultiPage.Size = new System.Drawing.Size(874, 470);
			this.initialBaselineSelectMultiPage.TabIndex = 8;
			this.initialBaselineSelectMultiPage.Visible = false;
			// 
			// initialBaselineSelectControl
			// 
			this.initialBaselineSelectControl.BaselineCheckboxText = "Want initial baseline";
			this.initialBaselineSelectControl.CollectWithSampleText = resources.GetString("initialBaselineSelectControl.CollectWithSampleText");
			this.initialBaselineSelectControl.DataSetKey = "wizSettings.initialBaseline";
			this.initialBaselineSelectControl.DefaultSlopePrefix = "µ";
			this.initialBaselineSelectControl.DefaultStdDevPrefix = "n";
			this.initialBaselineSelectControl.Location = new System.Drawing.Point(10, 40);
			this.initialBaselineSelectControl.Name = "initialBaselineSelectControl";
			this.initialBaselineSelectControl.Size = new System.Drawing.Size(354, 258);
			this.initialBaselineSelectControl.TabIndex = 13;
			this.initialBaselineSelectControl.WantedSlopeUnit = "W/h";
			// 
			// richTextLabel14
			// 
			this.richTextLabel14.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel14.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel14.Name = "richTextLabel14";
			this.richTextLabel14.RTF = "Decide about initial baseline";
			this.richTextLabel14.Size = new System.Drawing.Size(182, 16);
			this.richTextLabel14.TabIndex = 4;
			this.richTextLabel14.WordWrap = true;
			// 
			// lowerIntoEquilibrationPage
			// 
			this.lowerIntoEquilibrationPage.Controls.Add(this.preparePanel);
			this.lowerIntoEquilibrationPage.Controls.Add(this.panel2);
			this.lowerIntoEquilibrationPage.Location = new System.Drawing.Point(0, 0);
			this.lowerIntoEquilibrationPage.Name = "lowerIntoEquilibrationPage";
			this.lowerIntoEquilibrationPage.Size = new System.Drawing.Size(874, 470);
			this.lowerIntoEquilibrationPage.TabIndex = 10;
			this.lowerIntoEquilibrationPage.Visible = false;
			// 
			// preparePanel
			// 
			this.preparePanel.Controls.Add(this.lowerEqulibrationSignals);
			this.preparePanel.Controls.Add(this.prepareLabel);
			this.preparePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.preparePanel.Location = new System.Drawing.Point(0, 40);
			this.preparePanel.Name = "preparePanel";
			this.preparePanel.Size = new System.Drawing.Size(874, 430);
			this.preparePanel.TabIndex = 4;
			this.preparePanel.Text = "panel3";
			// 
			// lowerEqulibrationSignals
			// 
			this.lowerEqulibrationSignals.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lowerEqulibrationSignals.Location = new System.Drawing.Point(10, 98);
			this.lowerEqulibrationSignals.Name = "lowerEqulibrationSignals";
			this.lowerEqulibrationSignals.Size = new System.Drawing.Size(854, 324);
			this.lowerEqulibrationSignals.TabIndex = 0;
			// 
			// prepareLabel
			// 
			this.prepareLabel.Location = new System.Drawing.Point(10, 0);
			this.prepareLabel.Name = "prepareLabel";
			this.prepareLabel.RTF = resources.GetString("prepareLabel.RTF");
			this.prepareLabel.Size = new System.Drawing.Size(394, 98);
			this.prepareLabel.TabIndex = 0;
			this.prepareLabel.WordWrap = true;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.richTextLabel5);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel2.Location = new System.Drawing.Point(0, 0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(874, 40);
			this.panel2.TabIndex = 3;
			this.panel2.Text = "panel2";
			// 
			// richTextLabel5
			// 
			this.richTextLabel5.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel5.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel5.Name = "richTextLabel5";
			this.richTextLabel5.RTF = "Lower sample into equlibration position";
			this.richTextLabel5.Size = new System.Drawing.Size(253, 16);
			this.richTextLabel5.TabIndex = 0;
			this.richTextLabel5.WordWrap = true;
			// 
			// waitForEqulibrationPage
			// 
			this.waitForEqulibrationPage.Controls.Add(this.eqWaitSignals);
			this.waitForEqulibrationPage.Controls.Add(this.label37);
			this.waitForEqulibrationPage.Controls.Add(this.label36);
			this.waitForEqulibrationPage.Controls.Add(this.richTextLabel19);
			this.waitForEqulibrationPage.Controls.Add(this.richTextLabel17);
			this.waitForEqulibrationPage.Controls.Add(this.eqTimeLeft);
			this.waitForEqulibrationPage.Location = new System.Drawing.Point(0, 0);
			this.waitForEqulibrationPage.Name = "waitForEqulibrationPage";
			this.waitForEqulibrationPage.Size = new System.Drawing.Size(874, 470);
			this.waitForEqulibrationPage.TabIndex = 11;
			this.waitForEqulibrationPage.Visible = false;
			// 
			// eqWaitSignals
			// 
			this.eqWaitSignals.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.eqWaitSignals.Location = new System.Drawing.Point(10, 128);
			this.eqWaitSignals.Name = "eqWaitSignals";
			this.eqWaitSignals.Size = new System.Drawing.Size(854, 334);
			this.eqWaitSignals.TabIndex = 0;
			// 
			// label37
			// 
			this.label37.Location = new System.Drawing.Point(10, 102);
			this.label37.Name = "label37";
			this.label37.Size = new System.Drawing.Size(52, 14);
			this.label37.TabIndex = 9;
			this.label37.Text = "Time left:";
			// 
			// label36
			// 
			this.label36.Location = new System.Drawing.Point(10, 40);
			this.label36.Name = "label36";
			this.label36.Size = new System.Drawing.Size(462, 18);
			this.label36.TabIndex = 10;
			this.label36.Text = "You should wait at least 15 minutes before lowering the ampoules into measuring p" +
				"osition";
			// 
			// richTextLabel19
			// 
			this.richTextLabel19.Location = new System.Drawing.Point(10, 62);
			this.richTextLabel19.Name = "richTextLabel19";
			this.richTextLabel19.RTF = resources.GetString("richTextLabel19.RTF");
			this.richTextLabel19.Size = new System.Drawing.Size(472, 26);
			this.richTextLabel19.TabIndex = 7;
			this.richTextLabel19.WordWrap = true;
			// 
			// richTextLabel17
			// 
			this.richTextLabel17.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel17.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel17.Name = "richTextLabel17";
			this.richTextLabel17.RTF = "Waiting for sample to equilibrate";
			this.richTextLabel17.Size = new System.Drawing.Size(209, 16);
			this.richTextLabel17.TabIndex = 12;
			this.richTextLabel17.WordWrap = true;
			// 
			// eqTimeLeft
			// 
			this.eqTimeLeft.BackColor = System.Drawing.Color.Transparent;
			this.eqTimeLeft.EditColor = System.Drawing.SystemColors.Control;
			this.eqTimeLeft.Format = "0m 00s";
			this.eqTimeLeft.Location = new System.Drawing.Point(124, 98);
			this.eqTimeLeft.Name = "eqTimeLeft";
			this.eqTimeLeft.ParsePrefix = false;
			this.eqTimeLeft.ReadOnly = true;
			this.eqTimeLeft.Size = new System.Drawing.Size(100, 20);
			this.eqTimeLeft.TabIndex = 8;
			this.eqTimeLeft.Value = 900F;
			// 
			// lowerIntoMeasuringPage
			// 
			this.lowerIntoMeasuringPage.Controls.Add(this.lowerMeasuringSignals);
			this.lowerIntoMeasuringPage.Controls.Add(this.richTextLabel18);
			this.lowerIntoMeasuringPage.Controls.Add(this.richTextLabel20);
			this.lowerIntoMeasuringPage.Location = new System.Drawing.Point(0, 0);
			this.lowerIntoMeasuringPage.Name = "lowerIntoMeasuringPage";
			this.lowerIntoMeasuringPage.Size = new System.Drawing.Size(874, 470);
			this.lowerIntoMeasuringPage.TabIndex = 12;
			this.lowerIntoMeasuringPage.Visible = false;
			// 
			// lowerMeasuringSignals
			// 
			this.lowerMeasuringSignals.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.lowerMeasuringSignals.Location = new System.Drawing.Point(10, 142);
			this.lowerMeasuringSignals.Name = "lowerMeasuringSignals";
			this.lowerMeasuringSignals.Size = new System.Drawing.Size(854, 320);
			this.lowerMeasuringSignals.TabIndex = 0;
			// 
			// richTextLabel18
			// 
			this.richTextLabel18.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel18.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel18.Name = "richTextLabel18";
			this.richTextLabel18.RTF = "Lower sample into measuring position";
			this.richTextLabel18.Size = new System.Drawing.Size(243, 16);
			this.richTextLabel18.TabIndex = 7;
			this.richTextLabel18.WordWrap = true;
			// 
			// richTextLabel20
			// 
			this.richTextLabel20.Location = new System.Drawing.Point(10, 40);
			this.richTextLabel20.Name = "richTextLabel20";
			this.richTextLabel20.RTF = resources.GetString("richTextLabel20.RTF");
			this.richTextLabel20.Size = new System.Drawing.Size(394, 98);
			this.richTextLabel20.TabIndex = 5;
			this.richTextLabel20.WordWrap = true;
			// 
			// waitForSignalCorrectPage
			// 
			this.waitForSignalCorrectPage.Controls.Add(this.signalCorrectSignals);
			this.waitForSignalCorrectPage.Controls.Add(this.mainTimeLeft);
			this.waitForSignalCorrectPage.Controls.Add(this.label45);
			this.waitForSignalCorrectPage.Controls.Add(this.mainTimeLeftLabel);
			this.waitForSignalCorrectPage.Controls.Add(this.richTextLabel25);
			this.waitForSignalCorrectPage.Controls.Add(this.richTextLabel24);
			this.waitForSignalCorrectPage.Location = new System.Drawing.Point(0, 0);
			this.waitForSignalCorrectPage.Name = "waitForSignalCorrectPage";
			this.waitForSignalCorrectPage.Size = new System.Drawing.Size(874, 470);
			this.waitForSignalCorrectPage.TabIndex = 13;
			this.waitForSignalCorrectPage.Visible = false;
			// 
			// signalCorrectSignals
			// 
			this.signalCorrectSignals.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.signalCorrectSignals.Location = new System.Drawing.Point(10, 142);
			this.signalCorrectSignals.Name = "signalCorrectSignals";
			this.signalCorrectSignals.Size = new System.Drawing.Size(854, 318);
			this.signalCorrectSignals.TabIndex = 0;
			// 
			// mainTimeLeft
			// 
			this.mainTimeLeft.BackColor = System.Drawing.Color.Transparent;
			this.mainTimeLeft.EditColor = System.Drawing.SystemColors.Control;
			this.mainTimeLeft.Format = "0m 00s";
			this.mainTimeLeft.Location = new System.Drawing.Point(278, 112);
			this.mainTimeLeft.Name = "mainTimeLeft";
			this.mainTimeLeft.ParsePrefix = false;
			this.mainTimeLeft.ReadOnly = true;
			this.mainTimeLeft.Size = new System.Drawing.Size(100, 20);
			this.mainTimeLeft.TabIndex = 7;
			this.mainTimeLeft.Value = 2700F;
			// 
			// label45
			// 
			this.label45.Location = new System.Drawing.Point(8, 40);
			this.label45.Name = "label45";
			this.label45.Size = new System.Drawing.Size(544, 32);
			this.label45.TabIndex = 10;
			this.label45.Text = resources.GetString("label45.Text");
			this.label45.Click += new System.EventHandler(this.label45_Click);
			// 
			// mainTimeLeftLabel
			// 
			this.mainTimeLeftLabel.Location = new System.Drawing.Point(8, 114);
			this.mainTimeLeftLabel.Name = "mainTimeLeftLabel";
			this.mainTimeLeftLabel.Size = new System.Drawing.Size(228, 14);
			this.mainTimeLeftLabel.TabIndex = 8;
			this.mainTimeLeftLabel.Text = "Time left until signal is considered correct:";
			// 
			// richTextLabel25
			// 
			this.richTextLabel25.Location = new System.Drawing.Point(10, 80);
			this.richTextLabel25.Name = "richTextLabel25";
			this.richTextLabel25.RTF = "{\\b NOTE!} If you consider the signal to be correct \r\nyou may press \"Skip wait "+
				"and mark\" and continue with the main \r\npart of the experiment.";
			this.richTextLabel25.Size = new System.Drawing.Size(472, 28);
			this.richTextLabel25.TabIndex = 9;
			this.richTextLabel25.WordWrap = true;
			// 
			// richTextLabel24
			// 
			this.richTextLabel24.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel24.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel24.Name = "richTextLabel24";
			this.richTextLabel24.RTF = "Waiting for signal to be considered correct";
			this.richTextLabel24.Size = new System.Drawing.Size(270, 16);
			this.richTextLabel24.TabIndex = 12;
			this.richTextLabel24.WordWrap = true;
			// 
			// experimentPage
			// 
			this.experimentPage.Controls.Add(this.panelEditMainDurationRunning);
			this.experimentPage.Controls.Add(this.richTextLabel3);
			this.experimentPage.Controls.Add(this.richTextLabel4);
			this.experimentPage.Controls.Add(this.panelSpecifyMainDurationRunning);
			this.experimentPage.Controls.Add(this.mainSignals);
			this.experimentPage.Location = new System.Drawing.Point(0, 0);
			this.experimentPage.Name = "experimentPage";
			this.experimentPage.Size = new System.Drawing.Size(874, 470);
			this.experimentPage.TabIndex = 14;
			this.experimentPage.Visible = false;
			// 
			// panelEditMainDurationRunning
			// 
			this.panelEditMainDurationRunning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.panelEditMainDurationRunning.Controls.Add(this.buttonEditMainDurationRunning);
			this.panelEditMainDurationRunning.Controls.Add(this.editMainTimeLeftRunning);
			this.panelEditMainDurationRunning.Controls.Add(this.label3);
			this.panelEditMainDurationRunning.Location = new System.Drawing.Point(609, 32);
			this.panelEditMainDurationRunning.Name = "panelEditMainDurationRunning";
			this.panelEditMainDurationRunning.Size = new System.Drawing.Size(264, 26);
			this.panelEditMainDurationRunning.TabIndex = 12;
			// 
			// buttonEditMainDurationRunning
			// 
			this.buttonEditMainDurationRunning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonEditMainDurationRunning.Location = new System.Drawing.Point(175, 3);
			this.buttonEditMainDurationRunning.Name = "buttonEditMainDurationRunning";
			this.buttonEditMainDurationRunning.Size = new System.Drawing.Size(75, 23);
			this.buttonEditMainDurationRunning.TabIndex = 11;
			this.buttonEditMainDurationRunning.Text = "Edit...";
			this.buttonEditMainDurationRunning.UseVisualStyleBackColor = true;
			this.buttonEditMainDurationRunning.Click += new System.EventHandler(this.buttonEditMainDurationRunning_Click);
			// 
			// editMainTimeLeftRunning
			// 
			this.editMainTimeLeftRunning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.editMainTimeLeftRunning.BackColor = System.Drawing.Color.Transparent;
			this.editMainTimeLeftRunning.EditColor = System.Drawing.SystemColors.Control;
			this.editMainTimeLeftRunning.Format = "#h 00m 00s";
			this.editMainTimeLeftRunning.Location = new System.Drawing.Point(69, 4);
			this.editMainTimeLeftRunning.Name = "editMainTimeLeftRunning";
			this.editMainTimeLeftRunning.ParsePrefix = false;
			this.editMainTimeLeftRunning.ReadOnly = true;
			this.editMainTimeLeftRunning.Size = new System.Drawing.Size(100, 20);
			this.editMainTimeLeftRunning.TabIndex = 9;
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(10, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(50, 13);
			this.label3.TabIndex = 10;
			this.label3.Text = "Time left:";
			// 
			// richTextLabel3
			// 
			this.richTextLabel3.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel3.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel3.Name = "richTextLabel3";
			this.richTextLabel3.RTF = "Running main part of experiment";
			this.richTextLabel3.Size = new System.Drawing.Size(211, 16);
			this.richTextLabel3.TabIndex = 4;
			this.richTextLabel3.WordWrap = true;
			// 
			// richTextLabel4
			// 
			this.richTextLabel4.Location = new System.Drawing.Point(10, 40);
			this.richTextLabel4.Name = "richTextLabel4";
			this.richTextLabel4.RTF = "When main part is done, press \"End main\" before removing ampoules.";
			this.richTextLabel4.Size = new System.Drawing.Size(348, 14);
			this.richTextLabel4.TabIndex = 5;
			this.richTextLabel4.WordWrap = true;
			// 
			// panelSpecifyMainDurationRunning
			// 
			this.panelSpecifyMainDurationRunning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.panelSpecifyMainDurationRunning.Controls.Add(this.buttonSpecifyMainDurationRunning);
			this.panelSpecifyMainDurationRunning.Location = new System.Drawing.Point(611, 32);
			this.panelSpecifyMainDurationRunning.Name = "panelSpecifyMainDurationRunning";
			this.panelSpecifyMainDurationRunning.Size = new System.Drawing.Size(264, 26);
			this.panelSpecifyMainDurationRunning.TabIndex = 13;
			// 
			// buttonSpecifyMainDurationRunning
			// 
			this.buttonSpecifyMainDurationRunning.Location = new System.Drawing.Point(125, 1);
			this.buttonSpecifyMainDurationRunning.Name = "buttonSpecifyMainDurationRunning";
			this.buttonSpecifyMainDurationRunning.Size = new System.Drawing.Size(129, 23);
			this.buttonSpecifyMainDurationRunning.TabIndex = 0;
			this.buttonSpecifyMainDurationRunning.Text = "Specify main duration...";
			this.buttonSpecifyMainDurationRunning.UseVisualStyleBackColor = true;
			this.buttonSpecifyMainDurationRunning.Click += new System.EventHandler(this.buttonSpecifyMainDurationRunning_Click);
			// 
			// mainSignals
			// 
			this.mainSignals.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.mainSignals.Location = new System.Drawing.Point(10, 64);
			this.mainSignals.Name = "mainSignals";
			this.mainSignals.Size = new System.Drawing.Size(854, 396);
			this.mainSignals.TabIndex = 0;
			// 
			// finalBaselineSelectPage
			// 
			this.finalBaselineSelectPage.Controls.Add(this.finalBaselineSelect);
			this.finalBaselineSelectPage.Controls.Add(this.richTextLabel7);
			this.finalBaselineSelectPage.Location = new System.Drawing.Point(0, 0);
			this.finalBaselineSelectPage.Name = "finalBaselineSelectPage";
			this.finalBaselineSelectPage.Size = new System.Drawing.Size(874, 470);
			this.finalBaselineSelectPage.TabIndex = 15;
			this.finalBaselineSelectPage.Visible = false;
			// 
			// finalBaselineSelect
			// 
			this.finalBaselineSelect.BaselineCheckboxText = "Want final baseline";
			this.finalBaselineSelect.CollectWithSampleText = " ";
			this.finalBaselineSelect.DataSetKey = "wizSettings.finalBaseline";
			this.finalBaselineSelect.DefaultSlopePrefix = "µ";
			this.finalBaselineSelect.DefaultStdDevPrefix = "n";
			this.finalBaselineSelect.Location = new System.Drawing.Point(10, 40);
			this.finalBaselineSelect.Name = "finalBaselineSelect";
			this.finalBaselineSelect.ShowUseAverageAsOffset = false;
			this.finalBaselineSelect.Size = new System.Drawing.Size(354, 234);
			this.finalBaselineSelect.TabIndex = 14;
			this.finalBaselineSelect.WantedSlopeUnit = "W/h";
			// 
			// richTextLabel7
			// 
			this.richTextLabel7.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel7.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel7.Name = "richTextLabel7";
			this.richTextLabel7.RTF = "Decide about  baseline";
			this.richTextLabel7.Size = new System.Drawing.Size(146, 16);
			this.richTextLabel7.TabIndex = 3;
			this.richTextLabel7.WordWrap = true;
			// 
			// donePage
			// 
			this.donePage.Controls.Add(this.subscriberCheckbox1);
			this.donePage.Controls.Add(this.richTextLabel15);
			this.donePage.Controls.Add(this.richTextLabel16);
			this.donePage.Location = new System.Drawing.Point(0, 0);
			this.donePage.Name = "donePage";
			this.donePage.Size = new System.Drawing.Size(874, 470);
			this.donePage.TabIndex = 17;
			this.donePage.Visible = false;
			// 
			// subscriberCheckbox1
			// 
			this.subscriberCheckbox1.DataSetKey = "wizSettings.doNotOpenResults";
			this.subscriberCheckbox1.Location = new System.Drawing.Point(10, 70);
			this.subscriberCheckbox1.Name = "subscriberCheckbox1";
			this.subscriberCheckbox1.ReadOnlyDefault = false;
			this.subscriberCheckbox1.Size = new System.Drawing.Size(186, 23);
			this.subscriberCheckbox1.Subscribe = true;
			this.subscriberCheckbox1.TabIndex = 3;
			this.subscriberCheckbox1.Text = "Do not open created results files";
			this.subscriberCheckbox1.ThreeState = true;
			this.subscriberCheckbox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GuiAndData;
			// 
			// richTextLabel15
			// 
			this.richTextLabel15.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.richTextLabel15.Location = new System.Drawing.Point(10, 40);
			this.richTextLabel15.Name = "richTextLabel15";
			this.richTextLabel15.RTF = "Press \"Finish\" to create results file(s) for this experiment.";
			this.richTextLabel15.Size = new System.Drawing.Size(290, 24);
			this.richTextLabel15.TabIndex = 4;
			this.richTextLabel15.VerticalVisible = GaltaVan.UI.ScrollBarVisible.No;
			this.richTextLabel15.WordWrap = true;
			// 
			// richTextLabel16
			// 
			this.richTextLabel16.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel16.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel16.Name = "richTextLabel16";
			this.richTextLabel16.RTF = "Done";
			this.richTextLabel16.Size = new System.Drawing.Size(33, 16);
			this.richTextLabel16.TabIndex = 5;
			this.richTextLabel16.WordWrap = true;
			// 
			// timer
			// 
			this.timer.Interval = 500;
			this.timer.Tick += new System.EventHandler(this.timer_timer);
			// 
			// normalizeLayout
			// 
			this.normalizeLayout.BottomMargin = 10;
			this.normalizeLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.normalizeLayout.FillColumns = false;
			this.normalizeLayout.FillRows = false;
			this.normalizeLayout.FixedHeight = false;
			this.normalizeLayout.FixedWidth = false;
			this.normalizeLayout.FlowDirection = GaltaVan.UI.FlowDirection.VerticalWrap;
			this.normalizeLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.normalizeLayout.HorizontalGap = 4;
			this.normalizeLayout.HorizontalMargin = 0;
			this.normalizeLayout.MaxColumns = 0;
			this.normalizeLayout.MaxRows = 0;
			this.normalizeLayout.MinColumns = 1;
			this.normalizeLayout.MinRows = 1;
			this.normalizeLayout.Rows = new GaltaVan.UI.Layouts.GridRow[0];
			this.normalizeLayout.Target = null;
			this.normalizeLayout.TopMargin = 8;
			this.normalizeLayout.TrimChildren = false;
			this.normalizeLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Top;
			this.normalizeLayout.VerticalGap = 4;
			// 
			// sampleLoweredCheckbox
			// 
			this.sampleLoweredCheckbox.DataSetKey = "wizSettings.sampleLowered";
			this.sampleLoweredCheckbox.Location = new System.Drawing.Point(10, 436);
			this.sampleLoweredCheckbox.Name = "sampleLoweredCheckbox";
			this.sampleLoweredCheckbox.ReadOnlyDefault = false;
			this.sampleLoweredCheckbox.Size = new System.Drawing.Size(260, 28);
			this.sampleLoweredCheckbox.Subscribe = true;
			this.sampleLoweredCheckbox.TabIndex = 8;
			this.sampleLoweredCheckbox.Text = "Sample(s) already inserted into calorimeter(s)";
			this.sampleLoweredCheckbox.ThreeState = true;
			this.sampleLoweredCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GuiAndData;
			this.sampleLoweredCheckbox.Visible = false;
			// 
			// richTextLabel30
			// 
			this.richTextLabel30.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel30.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel30.Name = "richTextLabel30";
			this.richTextLabel30.RTF = "About to start the experiment";
			this.richTextLabel30.Size = new System.Drawing.Size(272, 16);
			this.richTextLabel30.TabIndex = 6;
			this.richTextLabel30.WordWrap = true;
			// 
			// removeSamplePage
			// 
			this.removeSamplePage.Controls.Add(this.richTextLabel11);
			this.removeSamplePage.Controls.Add(this.richTextLabel12);
			this.removeSamplePage.Location = new System.Drawing.Point(0, 0);
			this.removeSamplePage.Name = "removeSamplePage";
			this.removeSamplePage.Size = new System.Drawing.Size(874, 470);
			this.removeSamplePage.TabIndex = 20;
			this.removeSamplePage.Visible = false;
			// 
			// richTextLabel11
			// 
			this.richTextLabel11.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel11.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel11.Name = "richTextLabel11";
			this.richTextLabel11.RTF = "Remove sample ampoule(s) from calorimeters.";
			this.richTextLabel11.Size = new System.Drawing.Size(352, 16);
			this.richTextLabel11.TabIndex = 9;
			this.richTextLabel11.WordWrap = true;
			// 
			// richTextLabel12
			// 
			this.richTextLabel12.Location = new System.Drawing.Point(10, 40);
			this.richTextLabel12.Name = "richTextLabel12";
			this.richTextLabel12.RTF = "Before the final baseline can be collected, the samples has to be removed from t" +
				"he calorimeters.";
			this.richTextLabel12.Size = new System.Drawing.Size(394, 98);
			this.richTextLabel12.TabIndex = 8;
			this.richTextLabel12.WordWrap = true;
			// 
			// mainDurationPage
			// 
			this.mainDurationPage.Controls.Add(this.label5);
			this.mainDurationPage.Controls.Add(this.subscriberEdit1);
			this.mainDurationPage.Controls.Add(this.label2);
			this.mainDurationPage.Controls.Add(this.label1);
			this.mainDurationPage.Location = new System.Drawing.Point(0, 0);
			this.mainDurationPage.Name = "mainDurationPage";
			this.mainDurationPage.Size = new System.Drawing.Size(874, 470);
			this.mainDurationPage.TabIndex = 21;
			this.mainDurationPage.Visible = false;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(261, 47);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(374, 14);
			this.label5.TabIndex = 14;
			this.label5.Text = "(Leave the field empty if you want to end the main section manually)";
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit1.DataSetKey = "wizSettings.durationMain";
			this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Window;
			this.subscriberEdit1.Format = "##h##m";
			this.subscriberEdit1.Location = new System.Drawing.Point(161, 45);
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.ParsePrefix = false;
			this.subscriberEdit1.ParseRelativeTime = true;
			this.subscriberEdit1.ReadOnlyDefault = false;
			this.subscriberEdit1.Size = new System.Drawing.Size(82, 20);
			this.subscriberEdit1.TabIndex = 13;
			this.subscriberEdit1.TabStop = false;
			this.subscriberEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GuiToData;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(29, 47);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(130, 16);
			this.label2.TabIndex = 12;
			this.label2.Text = "Duration of main section:";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(458, 22);
			this.label1.TabIndex = 11;
			this.label1.Text = "Decide on main duration";
			// 
			// AmpouleWizardForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(874, 510);
			this.Controls.Add(this.welcomePage);
			this.Controls.Add(this.initialBaselineSelectMultiPage);
			this.Controls.Add(this.mainDurationPage);
			this.Controls.Add(this.lowerIntoEquilibrationPage);
			this.Controls.Add(this.waitForEqulibrationPage);
			this.Controls.Add(this.lowerIntoMeasuringPage);
			this.Controls.Add(this.waitForSignalCorrectPage);
			this.Controls.Add(this.experimentPage);
			this.Controls.Add(this.finalBaselineSelectPage);
			this.Controls.Add(this.removeSamplePage);
			this.Controls.Add(this.donePage);
			this.Name = "AmpouleWizardForm";
			this.Text = "AmpouleWizardForm";
			this.Controls.SetChildIndex(this.donePage, 0);
			this.Controls.SetChildIndex(this.removeSamplePage, 0);
			this.Controls.SetChildIndex(this.finalBaselineSelectPage, 0);
			this.Controls.SetChildIndex(this.experimentPage, 0);
			this.Controls.SetChildIndex(this.waitForSignalCorrectPage, 0);
			this.Controls.SetChildIndex(this.lowerIntoMeasuringPage, 0);
			this.Controls.SetChildIndex(this.waitForEqulibrationPage, 0);
			this.Controls.SetChildIndex(this.lowerIntoEquilibrationPage, 0);
			this.Controls.SetChildIndex(this.mainDurationPage, 0);
			this.Controls.SetChildIndex(this.initialBaselineSelectMultiPage, 0);
			this.Controls.SetChildIndex(this.welcomePage, 0);
			this.welcomePage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.initialBaselineSelectMultiPage.ResumeLayout(false);
			this.lowerIntoEquilibrationPage.ResumeLayout(false);
			this.preparePanel.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.waitForEqulibrationPage.ResumeLayout(false);
			this.lowerIntoMeasuringPage.ResumeLayout(false);
			this.waitForSignalCorrectPage.ResumeLayout(false);
			this.experimentPage.ResumeLayout(false);
			this.panelEditMainDurationRunning.ResumeLayout(false);
			this.panelEditMainDurationRunning.PerformLayout();
			this.panelSpecifyMainDurationRunning.ResumeLayout(false);
			this.finalBaselineSelectPage.ResumeLayout(false);
			this.donePage.ResumeLayout(false);
			this.removeSamplePage.ResumeLayout(false);
			this.mainDurationPage.ResumeLayout(false);
			this.ResumeLayout(false);

        }
		#endregion
        
        private void label45_Click( object sender, EventArgs e )
        {
        
        }


        /// <summary>
        /// Opens the main-duration dialog modally and commits its value only when the user confirms
        /// with OK. The using block disposes the form on every path; both duration buttons share
        /// this method.
        /// </summary>
        private void EditMainDuration()
        {
            using( MainDurationForm form = new MainDurationForm( clientCache ) )
            {
                if( form.ShowDialog() == DialogResult.OK )
                {
                    form.CommitValue();
                }
            }
        }

        private void buttonSpecifyMainDurationRunning_Click( object sender, EventArgs e )
        {
            EditMainDuration();
        }

        private void buttonEditMainDurationRunning_Click( object sender, EventArgs e )
        {
            EditMainDuration();
        }
	}
}
