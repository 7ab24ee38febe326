/*
 * Runs the pages of the calorimeter gain validation wizard against a CalorimeterValidationWizard.
 * The constructor gives each page its id, binds the resistance, power and voltage edits to the
 * wizard's "general" experiment info, and puts WizardSettings into formDataset under
 * "wizSettings". The designer controls reach those settings through keys such as
 * "wizSettings.initialBaseline". On each page change the timer stops, and the page being entered
 * fills its signal plot from clientCache with the shared time-marker entry. Only the waiting and
 * collecting pages restart the half-second timer that shows their time left. When the experiment
 * moves to the server, the form rebinds everything to the server's wizard.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Floras;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Settings;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Clients;
using GaltaVan.LabAssistant.Devices.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation {
	public class CalorimeterValidationWizardForm : CalorimetricExperimentWizardForm, IDataSetProvider, IDisplayStateListener {
		/// <summary>
		/// The constructor assigns these ids to the pages. ShowPage, NextText,
		/// OnSelectedPageChanging and timer_timer all switch on them, so each id must differ from
		/// the others.
		/// </summary>
		private const int WelcomePageId = 105;
		private const int MeasureInitialPageId = 107;
		private const int MeasureNonZeroPageId = 108;
		private const int WaitForStableNonZeroPageId = 109;
		private const int CollectNonZeroPageId = 110;
		private const int DonePageId = 11;

		private WizardPage welcomePage;
		private Label label38;
		private RichTextLabel richTextLabel21;
		private PictureBox pictureBox1;
		private RichTextLabel richTextLabel14;
		private RichTextLabel richTextLabel3;
		private WizardPage donePage;
		private SubscriberCheckbox subscriberCheckbox1;
		private RichTextLabel richTextLabel15;
		private RichTextLabel richTextLabel16;
		private System.ComponentModel.IContainer components;
		protected System.Windows.Forms.Timer timer;
		private GridFlowLayout normalizeLayout;

		private CalorimeterValidationWizard wizard;
		private CalorimeterValidationWizardClientCache clientCache;

		/// <summary>
		/// Set in FollowWizard, so after a transfer it holds the server wizard's markers.
		/// </summary>
		VectorValue timeMarkers;
		/// <summary>
		/// Returned by getDataSet. The entry under "wizSettings" is what the controls'
		/// "wizSettings.*" keys resolve against.
		/// </summary>
		DataSet formDataset;
		/// <summary>
		/// A single entry, non-selectable and drawn in cyan, that is added to every signal plot the
		/// form shows.
		/// </summary>
		TablePlotter.PlotEntry timeMarkersEntry;
		private BaselineSelectControl initialBaselineSelectControl;
		private WizardPage initialBaselineSelectPage;
		private WizardPage measureZeroOutputPage;
		private WizardPage measureNonZeroOutputPage;
		private Label label1;
		private RichTextLabel richTextLabel1;
		private RichTextLabel richTextLabel2;
		private RichTextLabel richTextLabel5;
		private RichTextLabel richTextLabel6;
		private Label label4;
		private Label label5;
		private Label label6;
		private WizardPage collectNonZeroOutputPage;
		private RichTextLabel richTextLabel4;
		private RichTextLabel richTextResultsData;
        private SubscriberEdit editU0;
        private SubscriberEdit editU1;
		private ShowSignalsControl waitingNonZeroSignals;
		private ShowSignalsControl collectingNonZeroSignals;
		private RichTextLabel richTextLabel7;
		private ShowSignalsControl measureZeroSignals;
		private ShowSignalsControl measureNonZeroSignals;
		private RichTextLabel richTextLabel8;
		private Label label37;
		private FormattedEdit waitNonZeroTimeLeft;
		private Label label2;
		private FormattedEdit collectingNonZeroTimeLeft;
		private ShowSignalsControl measureNonZeroSignals2;
		private RichTextLabel richTextLabel9;
		private RichTextLabel richTextLabel10;
        private SubscriberEdit editURef0;
        private SubscriberEdit editURef1;
        private SubscriberEdit editPDesired;
        private SubscriberEdit editRRef;
        private WizardPage waitForStableNonZeroPage;

		public CalorimeterValidationWizardForm( CalorimeterValidationWizard validationWizard ) : base( validationWizard ) {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// validationWizard is null when the form is built through the parameterless
			// constructor. Then only InitializeComponent runs, and wizard, clientCache and
			// formDataset stay null.
			if ( validationWizard != null ) {
				// This must follow InitializeComponent, because it binds the edits that method
				// creates. It must also precede the cache lookup, which reads the wizard field it
				// sets.
				FollowWizard( validationWizard );

				welcomePage.Id = WelcomePageId;
				measureZeroOutputPage.Id = MeasureInitialPageId;
				measureNonZeroOutputPage.Id = MeasureNonZeroPageId;
				waitForStableNonZeroPage.Id = WaitForStableNonZeroPageId;
				collectNonZeroOutputPage.Id = CollectNonZeroPageId;
				donePage.Id = DonePageId;

				// The cast throws InvalidCastException if the manager returns any other cache type
				// for this wizard.
				clientCache = (CalorimeterValidationWizardClientCache)ExperimentControllerClientManager.GetClientCache( wizard );


				formDataset = new DataSet();
				formDataset.addValue( WizardSettings, "wizSettings" );
			}
		}

		/// <summary>
		/// Takes the wizard's time markers and binds the edits to its experiment information: the
		/// client's wizard first, the server's once the experiment has been handed on to it.
		/// </summary>
		private void FollowWizard( CalorimeterValidationWizard validationWizard ) {
			wizard = validationWizard;

			timeMarkers = wizard.getTimeMarkers();
			// No second vector is passed, so the entry is built from the time-marker vector alone.
			timeMarkersEntry = TablePlotter.CreateEventVectorPlotEntry( timeMarkers, null, Color.Cyan );
			timeMarkersEntry.IsSelectable = false;

			ExperimentInfo expInfo = wizard.ExperimentInfo;
			DataSet localExperimentInfo = expInfo.ExperimentInfoDataSet;
			DataSet mainDataset = localExperimentInfo.getDataSet( "general" );
			// Each edit's value comes from the "general" sub-dataset under a fixed key. The edits
			// use ValueTransfer.Transfer, so typed values go back into that value.
			editRRef.SetDataSetValue( mainDataset.getValue( "rRef" ) );
			editPDesired.SetDataSetValue( mainDataset.getValue( "pDesired" ) );
			editU0.SetDataSetValue( mainDataset.getValue( "u0Heater" ) );
			editURef0.SetDataSetValue( mainDataset.getValue( "u0Ref" ) );
			editU1.SetDataSetValue( mainDataset.getValue( "u1Heater" ) );
			editURef1.SetDataSetValue( mainDataset.getValue( "u1Ref" ) );
		}

		/// <summary>
		/// The experiment now runs on the server (from its baseline on): the form follows the
		/// server's wizard (its times left, results and the voltages typed later), as the base form
		/// follows its settings.
		/// </summary>
		protected override void OnExperimentTransferred() {
			// The entry is replaced under the same key, so the controls' "wizSettings.*" keys keep
			// resolving, now to the current WizardSettings.
			formDataset.replaceValue( WizardSettings, "wizSettings" );
			// The server wizard must also be a CalorimeterValidationWizard, or this cast throws.
			FollowWizard( (CalorimeterValidationWizard)clientCache.Wizard );
			base.OnExperimentTransferred();
		}

		public CalorimeterValidationWizardForm() : this( null ) {
		}


		#region IDataSetProvider implementation

		/// <summary>
		/// Returns null if the form was built without a wizard.
		/// </summary>
		public DataSet getDataSet() {
			return formDataset;
		}		

		#endregion

		#region Protected properties

		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Browsable( false )]
		protected VectorValue TimeMarkers {
			get { return timeMarkers; }
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// Both helpers ask whichever wizard FollowWizard last stored, so after a transfer they
		/// report the server's times.
		/// </summary>
		protected double GetStabilizationWaitTimeLeft() {
			return wizard.GetStabilizationWaitTimeLeft();
		}

		protected double GetNonZeroCollectTimeLeft() {
			return wizard.GetNonZeroCollectTimeLeft();
		}


		#endregion

		#region Wizard overrides

		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Browsable( false )]
		public override string NextConfirmationMessage {
			get {
				return base.NextConfirmationMessage;
			}
		}


		[Browsable( false )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override string NextDescription {
			get {
				return base.NextDescription;
			}
		}

		[Browsable( false )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public override string NextText {
			get {
				// The two pages where voltages are entered by hand show the resource text
				// "next>>". Every other page keeps the base text.
				int currentPage = this.CurrentPage;
				switch ( currentPage ) {
					case MeasureInitialPageId:
					case MeasureNonZeroPageId:
						return LabAssistantResources.GetDefaultString("next>>");
					default:
						return base.NextText;
				}
			}
		}

		public override void ShowPage( int pageId, WizardDirection direction ) {
			switch ( pageId ) {
				case DonePageId:
					// The results text is set before base.ShowPage, so the done page already holds
					// the concluding statement when it appears.
					String concludingStatement = wizard.GetConcludingStatement();
					richTextResultsData.RTF = concludingStatement;
					base.ShowPage( pageId, direction );
					break;
							
				default:
					base.ShowPage( pageId, direction );
					break;
			}
		}

		protected override void OnSelectedPageChanging( SelectedPageChangingEventArgs e ) {
			// Runs on every page change, whether or not a value under this key is present.
			formDataset.removeValue( "experimentInfo" );
				
			// The timer stops first, so no tick updates a page that is being left. Only the two
			// timed pages below start it again.
			timer.Enabled = false;

			// A null new page leaves -1, which matches no case. Nothing is initialised and the
			// timer stays off.
			int pageId = -1;
			if ( e.NewPage != null ) 
				pageId = e.NewPage.Id;

			switch ( pageId ) {
				case MeasureInitialPageId:
					// Each signal page is initialised from the client cache every time it is
					// entered, then given the time-marker entry.
					measureZeroSignals.Init( clientCache, true, false );

					measureZeroSignals.AddAdditionalEntry( timeMarkersEntry );
					break;

				case MeasureNonZeroPageId:
					measureNonZeroSignals2.Init( clientCache, true, false );

					measureNonZeroSignals2.AddAdditionalEntry( timeMarkersEntry );

					break;

				case WaitForStableNonZeroPageId:
					waitingNonZeroSignals.Init( clientCache, true, false );

					waitingNonZeroSignals.AddAdditionalEntry( timeMarkersEntry );

					// The time-left field starts at the designer value of 900 and is first
					// refreshed on the first tick, 500 ms later.
					timer.Start();
					break;

				case CollectNonZeroPageId:
					collectingNonZeroSignals.Init( clientCache, true, false );

					collectingNonZeroSignals.AddAdditionalEntry( timeMarkersEntry );

					timer.Start();
					break;
			}
		}

        /// <summary>
        /// Ticks every 500 ms while enabled. The switch rechecks CurrentPage, so a tick that
        /// arrives on any other page changes nothing.
        /// </summary>
        private void timer_timer( object source, EventArgs e ) {
			int currentPage = this.CurrentPage;
			switch ( currentPage ) {
				case WaitForStableNonZeroPageId:
					waitNonZeroTimeLeft.Value = GetStabilizationWaitTimeLeft();
					break;
				case CollectNonZeroPageId:
					collectingNonZeroTimeLeft.Value = GetNonZeroCollectTimeLeft();
					break;
				default:
					break;
			}
		}

		#endregion


		#region help methods

		/// <summary>
		/// A plot data source with a single point: an X position set through setMainStart, labelled
		/// with the "experimentStart" resource string.
		/// </summary>
		private class MainStartPlotDataArray : PlotDataArray {
			private double mainStart;

			/// <summary>
			/// Static, so the resource is looked up once for the type, not once per instance.
			/// </summary>
			static String expStartStr = LabAssistantResources.GetDefaultString( "experimentStart" );

			public void setMainStart( double mainStart ) {
				this.mainStart = mainStart;
				// Signals the change through the base class after the field is set, so readers see
				// the new position.
				DataChanged();
			}

			public override int getNumData() {
				return 1;
			}

			public override PlotDataType[] getDataTypes() {
				// The order must match getDataAt: entry 0 holds the X value and entry 1 holds the
				// label.
				PlotDataType[] types = { PlotDataType.X, PlotDataType.Label };
				return types;
			}

			/// <summary>
			/// The same point is filled for every pos, because getNumData reports a single item.
			/// </summary>
			public override bool getDataAt( int pos, PlotData plotData ) {
				plotData.entries[ 0 ].val = mainStart;
				plotData.entries[ 1 ].data = expStartStr;
				return false;
			}
		}

		#endregion

		#region Visual stuff

		/// <summary>
		/// components owns the timer, since it was created with this container. Disposing it
		/// therefore stops and releases the timer too.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if ( disposing ) {
				if ( components != null ) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.welcomePage = new WizardPage();
			this.label38 = new Label();
			this.richTextLabel21 = new RichTextLabel();
			this.pictureBox1 = new PictureBox();
			this.initialBaselineSelectPage = new WizardPage();
			this.initialBaselineSelectControl = new BaselineSelectControl();
			this.richTextLabel14 = new RichTextLabel();
			this.waitForStableNonZeroPage = new WizardPage();
			this.label37 = new Label();
			this.waitNonZeroTimeLeft = new FormattedEdit();
			this.waitingNonZeroSignals = new ShowSignalsControl();
			this.richTextLabel3 = new RichTextLabel();
			this.donePage = new WizardPage();
			this.richTextResultsData = new RichTextLabel();
			this.label6 = new Label();
			this.subscriberCheckbox1 = new SubscriberCheckbox();
			this.richTextLabel15 = new RichTextLabel();
			this.richTextLabel16 = new RichTextLabel();
			this.timer = new System.Windows.Forms.Timer( this.components );
			this.normalizeLayout = new GridFlowLayout();
			this.measureZeroOutputPage = new WizardPage();
			this.richTextLabel2 = new RichTextLabel();
			this.richTextLabel1 = new RichTextLabel();
			this.editURef0 = new SubscriberEdit();
			this.editU0 = new SubscriberEdit();
			this.label1 = new Label();
			this.measureZeroSignals = new ShowSignalsControl();
			this.measureNonZeroOutputPage = new WizardPage();
			this.label5 = new Label();
			this.editURef1 = new SubscriberEdit();
			this.editU1 = new SubscriberEdit();
			this.richTextLabel5 = new RichTextLabel();
			this.richTextLabel6 = new RichTextLabel();
			this.measureNonZeroSignals2 = new ShowSignalsControl();
			this.measureNonZeroSignals = new ShowSignalsControl();
			this.label4 = new Label();
			this.collectNonZeroOutputPage = new WizardPage();
			this.label2 = new Label();
			this.collectingNonZeroTimeLeft = new FormattedEdit();
			this.richTextLabel8 = new RichTextLabel();
			this.collectingNonZeroSignals = new ShowSignalsControl();
			this.richTextLabel7 = new RichTextLabel();
			this.richTextLabel4 = new RichTextLabel();
            this.richTextLabel9 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel10 = new GaltaVan.UI.RichTextLabel();
            this.editPDesired = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editRRef = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.welcomePage.SuspendLayout();
			this.initialBaselineSelectPage.SuspendLayout();
			this.waitForStableNonZeroPage.SuspendLayout();
			this.donePage.SuspendLayout();
			this.measureZeroOutputPage.SuspendLayout();
			this.measureNonZeroOutputPage.SuspendLayout();
			this.collectNonZeroOutputPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// welcomePage
			// 
            this.welcomePage.Controls.Add(this.editPDesired);
            this.welcomePage.Controls.Add(this.editRRef);
            this.welcomePage.Controls.Add(this.richTextLabel10);
            this.welcomePage.Controls.Add(this.richTextLabel9);
			this.welcomePage.Controls.Add( this.label38 );
			this.welcomePage.Controls.Add( this.richTextLabel21 );
			this.welcomePage.Controls.Add( this.pictureBox1 );
			this.welcomePage.Location = new System.Drawing.Point( 0, 0 );
			this.welcomePage.Name = "welcomePage";
			this.welcomePage.Size = new System.Drawing.Size( 874, 470 );
			this.welcomePage.TabIndex = 4;
			this.welcomePage.Visible = false;
			this.welcomePage.Paint += new System.Windows.Forms.PaintEventHandler( this.welcomePage_Paint );
			// 
			// label38
			// 
			this.label38.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.label38.Location = new System.Drawing.Point( 160, 10 );
			this.label38.Name = "label38";
			this.label38.Size = new System.Drawing.Size( 458, 22 );
			this.label38.TabIndex = 5;
			this.label38.Text = "Welcome to the calorimeter gain validation experiment wizard";
			// 
			// richTextLabel21
			// 
			this.richTextLabel21.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.richTextLabel21.Location = new System.Drawing.Point( 160, 40 );
			this.richTextLabel21.Name = "richTextLabel21";
			this.richTextLabel21.RTF = @"This wizard is used for validating the gain of a calorimeter. Before you proceed to the next page, insert the external calibration probe into  the calorimeter you want to validate.";
			this.richTextLabel21.Size = new System.Drawing.Size( 698, 50 );
			this.richTextLabel21.TabIndex = 4;
			this.richTextLabel21.WordWrap = true;
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.White;
			this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
			this.pictureBox1.Location = new System.Drawing.Point( 0, 0 );
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size( 154, 470 );
			this.pictureBox1.TabIndex = 6;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Text = "pictureBox1";
			// 
			// initialBaselineSelectPage
			// 
			this.initialBaselineSelectPage.Controls.Add( this.initialBaselineSelectControl );
			this.initialBaselineSelectPage.Controls.Add( this.richTextLabel14 );
			this.initialBaselineSelectPage.Location = new System.Drawing.Point( 0, 0 );
			this.initialBaselineSelectPage.Name = "initialBaselineSelectPage";
			this.initialBaselineSelectPage.Size = new System.Drawing.Size( 874, 470 );
			this.initialBaselineSelectPage.TabIndex = 8;
			this.initialBaselineSelectPage.Visible = false;
			// 
			// initialBaselineSelectControl
			// 
			this.initialBaselineSelectControl.BaselineCheckboxText = "Want initial baseline";
			this.initialBaselineSelectControl.CollectWithSampleText = "If the sample is inert (expected heatflow less than detection limit) at the start" +
				" of the experiment it is recommended to collect the baseline with the sample inse" +
				"rted. The baseline signal will reflect the characteristics of the calorimeter mo" +
				"re accurately. ";
			this.initialBaselineSelectControl.DataSetKey = "wizSettings.initialBaseline";
			this.initialBaselineSelectControl.DefaultSlopePrefix = "µ";
			this.initialBaselineSelectControl.DefaultStdDevPrefix = "n";
			this.initialBaselineSelectControl.Location = new System.Drawing.Point( 10, 40 );
			this.initialBaselineSelectControl.Name = "initialBaselineSelectControl";
			this.initialBaselineSelectControl.Size = new System.Drawing.Size( 354, 258 );
			this.initialBaselineSelectControl.TabIndex = 13;
			this.initialBaselineSelectControl.WantedSlopeUnit = "W/h";
			// 
			// richTextLabel14
			// 
			this.richTextLabel14.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel14.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel14.Name = "richTextLabel14";
			this.richTextLabel14.RTF = "Decide about initial baseline";
			this.richTextLabel14.Size = new System.Drawing.Size( 182, 16 );
			this.richTextLabel14.TabIndex = 4;
			this.richTextLabel14.WordWrap = true;
			// 
			// waitForStableNonZeroPage
			// 
			this.waitForStableNonZeroPage.Controls.Add( this.label37 );
			this.waitForStableNonZeroPage.Controls.Add( this.waitNonZeroTimeLeft );
			this.waitForStableNonZeroPage.Controls.Add( this.waitingNonZeroSignals );
			this.waitForStableNonZeroPage.Controls.Add( this.richTextLabel3 );
			this.waitForStableNonZeroPage.Location = new System.Drawing.Point( 0, 0 );
			this.waitForStableNonZeroPage.Name = "waitForStableNonZeroPage";
			this.waitForStableNonZeroPage.Size = new System.Drawing.Size( 874, 470 );
			this.waitForStableNonZeroPage.TabIndex = 14;
			this.waitForStableNonZeroPage.Visible = false;
			// 
			// label37
			// 
			this.label37.Location = new System.Drawing.Point( 10, 42 );
			this.label37.Name = "label37";
			this.label37.Size = new System.Drawing.Size( 52, 14 );
			this.label37.TabIndex = 11;
			this.label37.Text = "Time left:";
			// 
			// waitNonZeroTimeLeft
			// 
			this.waitNonZeroTimeLeft.EditColor = System.Drawing.SystemColors.Control;
			this.waitNonZeroTimeLeft.Format = "0m 00s";
			this.waitNonZeroTimeLeft.Location = new System.Drawing.Point( 124, 38 );
			this.waitNonZeroTimeLeft.Name = "waitNonZeroTimeLeft";
			this.waitNonZeroTimeLeft.ParsePrefix = false;
			this.waitNonZeroTimeLeft.ReadOnly = true;
			this.waitNonZeroTimeLeft.Size = new System.Drawing.Size( 100, 20 );
			this.waitNonZeroTimeLeft.TabIndex = 10;
			this.waitNonZeroTimeLeft.Undefined = false;
			this.waitNonZeroTimeLeft.Value = 900;
			// 
			// waitingNonZeroSignals
			// 
			this.waitingNonZeroSignals.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.waitingNonZeroSignals.ClientSize = new System.Drawing.Size( 854, 396 );
			this.waitingNonZeroSignals.Location = new System.Drawing.Point( 10, 64 );
			this.waitingNonZeroSignals.Name = "waitingNonZeroSignals";
			this.waitingNonZeroSignals.Text = "TopLevelForm";
			// 
			// richTextLabel3
			// 
			this.richTextLabel3.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel3.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel3.Name = "richTextLabel3";
			this.richTextLabel3.RTF = "Waiting while signal stabilizes";
			this.richTextLabel3.Size = new System.Drawing.Size( 211, 16 );
			this.richTextLabel3.TabIndex = 4;
			this.richTextLabel3.WordWrap = true;
			// 
			// donePage
			// 
			this.donePage.Controls.Add( this.richTextResultsData );
			this.donePage.Controls.Add( this.label6 );
			this.donePage.Controls.Add( this.subscriberCheckbox1 );
			this.donePage.Controls.Add( this.richTextLabel15 );
			this.donePage.Controls.Add( this.richTextLabel16 );
			this.donePage.Location = new System.Drawing.Point( 0, 0 );
			this.donePage.Name = "donePage";
			this.donePage.Size = new System.Drawing.Size( 874, 470 );
			this.donePage.TabIndex = 17;
			this.donePage.Visible = false;
            // 
            // richTextResultsData
            // 
            this.richTextResultsData.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextResultsData.Location = new System.Drawing.Point(12, 50);
            this.richTextResultsData.Name = "richTextResultsData";
            this.richTextResultsData.RTF = "richTextLabel7";
            this.richTextResultsData.Size = new System.Drawing.Size(834, 108);
            this.richTextResultsData.TabIndex = 7;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point( 10, 32 );
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size( 404, 16 );
			this.label6.TabIndex = 6;
			this.label6.Text = "Results:";
			// 
			// subscriberCheckbox1
			// 
			this.subscriberCheckbox1.DataSetKey = "wizSettings.doNotOpenResults";
			this.subscriberCheckbox1.Location = new System.Drawing.Point( 10, 198 );
			this.subscriberCheckbox1.Name = "subscriberCheckbox1";
			this.subscriberCheckbox1.Size = new System.Drawing.Size( 186, 23 );
			this.subscriberCheckbox1.Subscribe = true;
			this.subscriberCheckbox1.TabIndex = 3;
			this.subscriberCheckbox1.Text = "Do not open created results files";
			this.subscriberCheckbox1.ThreeState = true;
			this.subscriberCheckbox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.RetrieveAndTransfer;
			// 
			// richTextLabel15
			// 
			this.richTextLabel15.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.NoScrollBarVisible;
			this.richTextLabel15.Location = new System.Drawing.Point( 10, 168 );
			this.richTextLabel15.Name = "richTextLabel15";
			this.richTextLabel15.RTF = @"Press ""Finish"" to create results file(s) for this experiment.";
			this.richTextLabel15.Size = new System.Drawing.Size( 290, 24 );
			this.richTextLabel15.TabIndex = 4;
			this.richTextLabel15.VerticalVisible = GaltaVan.UI.ScrollBarVisible.NoScrollBarVisible;
			this.richTextLabel15.WordWrap = true;
			// 
			// richTextLabel16
			// 
			this.richTextLabel16.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel16.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel16.Name = "richTextLabel16";
			this.richTextLabel16.RTF = "Done";
			this.richTextLabel16.Size = new System.Drawing.Size( 33, 16 );
			this.richTextLabel16.TabIndex = 5;
			this.richTextLabel16.WordWrap = true;
			// 
			// timer
			// 
			this.timer.Interval = 500;
			this.timer.Tick += new System.EventHandler( this.timer_timer );
			// 
			// normalizeLayout
			// 
			this.normalizeLayout.BottomMargin = 10;
			this.normalizeLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.normalizeLayout.FillColumns = false;
			this.normalizeLayout.FillRows = false;
			this.normalizeLayout.FixedHeight = false;
			this.normalizeLayout.FixedWidth = false;
			this.normalizeLayout.FlowDirection = GaltaVan.UI.FlowDirection.Horizontal;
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
			// measureZeroOutputPage
			// 
			this.measureZeroOutputPage.Controls.Add( this.richTextLabel2 );
			this.measureZeroOutputPage.Controls.Add( this.richTextLabel1 );
			this.measureZeroOutputPage.Controls.Add( this.editURef0 );
			this.measureZeroOutputPage.Controls.Add( this.editU0 );
			this.measureZeroOutputPage.Controls.Add( this.label1 );
			this.measureZeroOutputPage.Controls.Add( this.measureZeroSignals );
			this.measureZeroOutputPage.Location = new System.Drawing.Point( 0, 0 );
			this.measureZeroOutputPage.Name = "measureZeroOutputPage";
			this.measureZeroOutputPage.Size = new System.Drawing.Size( 874, 470 );
			this.measureZeroOutputPage.TabIndex = 18;
			this.measureZeroOutputPage.Visible = false;
			// 
			// richTextLabel2
			// 
			this.richTextLabel2.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.richTextLabel2.Location = new System.Drawing.Point( 30, 82 );
			this.richTextLabel2.Name = "richTextLabel2";
			this.richTextLabel2.RTF = "U{\\sub 0}, Reference:";
			this.richTextLabel2.Size = new System.Drawing.Size( 92, 20 );
			this.richTextLabel2.TabIndex = 6;
			// 
			// richTextLabel1
			// 
			this.richTextLabel1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.richTextLabel1.Location = new System.Drawing.Point( 30, 54 );
			this.richTextLabel1.Name = "richTextLabel1";
			this.richTextLabel1.RTF = "U{\\sub 0}, Heater:";
			this.richTextLabel1.Size = new System.Drawing.Size( 70, 20 );
			this.richTextLabel1.TabIndex = 5;
			// 
			// editURef0
			// 
			this.editURef0.DataSetKey = null;
			this.editURef0.Location = new System.Drawing.Point( 128, 80 );
			this.editURef0.Name = "editURef0";
			this.editURef0.Size = new System.Drawing.Size( 72, 20 );
			this.editURef0.TabIndex = 4;
			this.editURef0.TabStop = false;
			this.editURef0.UsePrefix = true;
			this.editURef0.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Transfer;
			// 
			// editU0
			// 
			this.editU0.DataSetKey = null;
			this.editU0.Location = new System.Drawing.Point( 128, 52 );
			this.editU0.Name = "editU0";
			this.editU0.Size = new System.Drawing.Size( 72, 20 );
			this.editU0.TabIndex = 2;
			this.editU0.TabStop = false;
			this.editU0.UsePrefix = true;
			this.editU0.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Transfer;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point( 18, 14 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size( 836, 30 );
			this.label1.TabIndex = 0;
			this.label1.Text = "Please measure and enter the voltage over the calorimeter heater and the reference" +
				" resistor. Note that this is a baseline measurement and they are supposed to be " +
				"close to zero.";
			// 
			// measureZeroSignals
			// 
			this.measureZeroSignals.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.measureZeroSignals.ClientSize = new System.Drawing.Size( 854, 356 );
			this.measureZeroSignals.Location = new System.Drawing.Point( 10, 104 );
			this.measureZeroSignals.Name = "measureZeroSignals";
			this.measureZeroSignals.Text = "TopLevelForm";
			// 
			// measureNonZeroOutputPage
			// 
			this.measureNonZeroOutputPage.Controls.Add( this.label5 );
			this.measureNonZeroOutputPage.Controls.Add( this.editURef1 );
			this.measureNonZeroOutputPage.Controls.Add( this.editU1 );
			this.measureNonZeroOutputPage.Controls.Add( this.richTextLabel5 );
			this.measureNonZeroOutputPage.Controls.Add( this.richTextLabel6 );
			this.measureNonZeroOutputPage.Controls.Add( this.measureNonZeroSignals2 );
			this.measureNonZeroOutputPage.Location = new System.Drawing.Point( 0, 0 );
			this.measureNonZeroOutputPage.Name = "measureNonZeroOutputPage";
			this.measureNonZeroOutputPage.Size = new System.Drawing.Size( 874, 470 );
			this.measureNonZeroOutputPage.TabIndex = 19;
			this.measureNonZeroOutputPage.Visible = false;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point( 18, 14 );
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size( 836, 22 );
			this.label5.TabIndex = 16;
			this.label5.Text = "Please measure and enter the voltage over the calorimeter heater and the reference" +
				" resistor.";
			// 
			// editURef1
			// 
			this.editURef1.DataSetKey = null;
			this.editURef1.Location = new System.Drawing.Point( 128, 80 );
			this.editURef1.Name = "editURef1";
			this.editURef1.Size = new System.Drawing.Size( 72, 20 );
			this.editURef1.TabIndex = 15;
			this.editURef1.TabStop = false;
			this.editURef1.UsePrefix = true;
			this.editURef1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Transfer;
			// 
			// editU1
			// 
			this.editU1.DataSetKey = null;
			this.editU1.Location = new System.Drawing.Point( 128, 52 );
			this.editU1.Name = "editU1";
			this.editU1.Size = new System.Drawing.Size( 72, 20 );
			this.editU1.TabIndex = 14;
			this.editU1.TabStop = false;
			this.editU1.UsePrefix = true;
			this.editU1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Transfer;
			// 
			// richTextLabel5
			// 
			this.richTextLabel5.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.richTextLabel5.Location = new System.Drawing.Point( 30, 82 );
			this.richTextLabel5.Name = "richTextLabel5";
			this.richTextLabel5.RTF = "U{\\sub 1}, Reference:";
			this.richTextLabel5.Size = new System.Drawing.Size( 106, 18 );
			this.richTextLabel5.TabIndex = 12;
			// 
			// richTextLabel6
			// 
			this.richTextLabel6.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.richTextLabel6.Location = new System.Drawing.Point( 30, 54 );
			this.richTextLabel6.Name = "richTextLabel6";
			this.richTextLabel6.RTF = "U{\\sub 1}, Heater:";
			this.richTextLabel6.Size = new System.Drawing.Size( 112, 18 );
			this.richTextLabel6.TabIndex = 11;
			// 
			// measureNonZeroSignals2
			// 
			this.measureNonZeroSignals2.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.measureNonZeroSignals2.ClientSize = new System.Drawing.Size( 854, 356 );
			this.measureNonZeroSignals2.Location = new System.Drawing.Point( 10, 104 );
			this.measureNonZeroSignals2.Name = "measureNonZeroSignals2";
			this.measureNonZeroSignals2.Text = "TopLevelForm";
			// 
			// measureNonZeroSignals
			// 
			this.measureNonZeroSignals.ClientSize = new System.Drawing.Size( 460, 354 );
			this.measureNonZeroSignals.Location = new System.Drawing.Point( 0, 0 );
			this.measureNonZeroSignals.Name = "measureNonZeroSignals";
			this.measureNonZeroSignals.Text = "TopLevelForm";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point( 0, 0 );
			this.label4.Name = "label4";
			this.label4.TabIndex = 0;
			// 
			// collectNonZeroOutputPage
			// 
			this.collectNonZeroOutputPage.Controls.Add( this.label2 );
			this.collectNonZeroOutputPage.Controls.Add( this.collectingNonZeroTimeLeft );
			this.collectNonZeroOutputPage.Controls.Add( this.richTextLabel8 );
			this.collectNonZeroOutputPage.Controls.Add( this.collectingNonZeroSignals );
			this.collectNonZeroOutputPage.Location = new System.Drawing.Point( 0, 0 );
			this.collectNonZeroOutputPage.Name = "collectNonZeroOutputPage";
			this.collectNonZeroOutputPage.Size = new System.Drawing.Size( 874, 470 );
			this.collectNonZeroOutputPage.TabIndex = 20;
			this.collectNonZeroOutputPage.Visible = false;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point( 10, 42 );
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size( 52, 14 );
			this.label2.TabIndex = 13;
			this.label2.Text = "Time left:";
			// 
			// collectingNonZeroTimeLeft
			// 
			this.collectingNonZeroTimeLeft.EditColor = System.Drawing.SystemColors.Control;
			this.collectingNonZeroTimeLeft.Format = "0m 00s";
			this.collectingNonZeroTimeLeft.Location = new System.Drawing.Point( 124, 38 );
			this.collectingNonZeroTimeLeft.Name = "collectingNonZeroTimeLeft";
			this.collectingNonZeroTimeLeft.ParsePrefix = false;
			this.collectingNonZeroTimeLeft.ReadOnly = true;
			this.collectingNonZeroTimeLeft.Size = new System.Drawing.Size( 100, 20 );
			this.collectingNonZeroTimeLeft.TabIndex = 12;
			this.collectingNonZeroTimeLeft.Undefined = false;
			this.collectingNonZeroTimeLeft.Value = 900;
			// 
			// richTextLabel8
			// 
			this.richTextLabel8.Font = new System.Drawing.Font( "Arial", 10F, System.Drawing.FontStyle.Bold );
			this.richTextLabel8.Location = new System.Drawing.Point( 10, 10 );
			this.richTextLabel8.Name = "richTextLabel8";
			this.richTextLabel8.RTF = "Collecting";
			this.richTextLabel8.Size = new System.Drawing.Size( 211, 16 );
			this.richTextLabel8.TabIndex = 5;
			this.richTextLabel8.WordWrap = true;
			// 
			// collectingNonZeroSignals
			// 
			this.collectingNonZeroSignals.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.collectingNonZeroSignals.ClientSize = new System.Drawing.Size( 854, 396 );
			this.collectingNonZeroSignals.Location = new System.Drawing.Point( 10, 64 );
			this.collectingNonZeroSignals.Name = "collectingNonZeroSignals";
			this.collectingNonZeroSignals.Text = "TopLevelForm";
			// 
			// richTextLabel7
			// 
			this.richTextLabel7.Location = new System.Drawing.Point( 0, 0 );
			this.richTextLabel7.Name = "richTextLabel7";
			this.richTextLabel7.Size = new System.Drawing.Size( 100, 23 );
			this.richTextLabel7.TabIndex = 0;
			// 
			// richTextLabel4
			// 
			this.richTextLabel4.Location = new System.Drawing.Point( 0, 0 );
			this.richTextLabel4.Name = "richTextLabel4";
			this.richTextLabel4.Size = new System.Drawing.Size( 100, 23 );
			this.richTextLabel4.TabIndex = 0;
			// 
			// richTextLabel9
			// 
			this.richTextLabel9.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.richTextLabel9.Location = new System.Drawing.Point(160, 96);
			this.richTextLabel9.Name = "richTextLabel9";
			this.richTextLabel9.RTF = "R{\\sub reference}:";
			this.richTextLabel9.Size = new System.Drawing.Size(92, 20);
			this.richTextLabel9.TabIndex = 7;
			// 
			// richTextLabel10
			// 
			this.richTextLabel10.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.richTextLabel10.Location = new System.Drawing.Point(160, 120);
			this.richTextLabel10.Name = "richTextLabel10";
			this.richTextLabel10.RTF = "Desired P{\\sub heater}:";
			this.richTextLabel10.Size = new System.Drawing.Size(114, 20);
			this.richTextLabel10.TabIndex = 8;
			// 
			// editPDesired
			// 
			this.editPDesired.DataSetKey = null;
			this.editPDesired.Location = new System.Drawing.Point(262, 120);
			this.editPDesired.Name = "editPDesired";
			this.editPDesired.Size = new System.Drawing.Size(72, 20);
			this.editPDesired.TabIndex = 10;
			this.editPDesired.TabStop = false;
			this.editPDesired.UsePrefix = true;
			this.editPDesired.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Transfer;
			// 
			// editRRef
			// 
			this.editRRef.DataSetKey = null;
			this.editRRef.Location = new System.Drawing.Point(262, 92);
			this.editRRef.Name = "editRRef";
			this.editRRef.Size = new System.Drawing.Size(72, 20);
			this.editRRef.TabIndex = 9;
			this.editRRef.TabStop = false;
			this.editRRef.UsePrefix = true;
			this.editRRef.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Transfer;
			// 
			// CalorimeterValidationWizardForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(874, 510);
			this.Controls.Add( this.welcomePage );
			this.Controls.Add( this.initialBaselineSelectPage );
			this.Controls.Add( this.measureZeroOutputPage );
			this.Controls.Add( this.measureNonZeroOutputPage );
			this.Controls.Add( this.waitForStableNonZeroPage );
			this.Controls.Add( this.collectNonZeroOutputPage );
			this.Controls.Add( this.donePage );
			this.Name = "CalorimeterValidationWizardForm";
			this.Text = "AmpouleWizardForm";
			this.Controls.SetChildIndex( this.donePage, 0 );
			this.Controls.SetChildIndex( this.collectNonZeroOutputPage, 0 );
			this.Controls.SetChildIndex( this.waitForStableNonZeroPage, 0 );
			this.Controls.SetChildIndex( this.measureNonZeroOutputPage, 0 );
			this.Controls.SetChildIndex( this.measureZeroOutputPage, 0 );
			this.Controls.SetChildIndex( this.initialBaselineSelectPage, 0 );
			this.Controls.SetChildIndex( this.welcomePage, 0 );
			this.welcomePage.ResumeLayout( false );
			this.initialBaselineSelectPage.ResumeLayout( false );
			this.waitForStableNonZeroPage.ResumeLayout( false );
			this.donePage.ResumeLayout( false );
			this.measureZeroOutputPage.ResumeLayout( false );
			this.measureNonZeroOutputPage.ResumeLayout( false );
			this.collectNonZeroOutputPage.ResumeLayout( false );
			this.ResumeLayout( false );

		}
		#endregion

		private void label45_Click( object sender, System.EventArgs e ) {
		}

		/// <summary>
		/// Hooked to the welcome page's Paint event in InitializeComponent. It draws nothing beyond
		/// the standard painting.
		/// </summary>
		private void welcomePage_Paint( object sender, System.Windows.Forms.PaintEventArgs e ) {
		}

		#endregion

	} // class
} // namespace
