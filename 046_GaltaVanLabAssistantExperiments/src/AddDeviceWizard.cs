/*
 * Runs a Windows Forms wizard that picks device interfaces to add to an experiment and, where the
 * controller cache allows it, experiment info and sample info collections to attach to them. The
 * first page is a nested DeviceInterfaceSelectorWizard. Next leads from it to one of two follow-up
 * pages, chosen by GetNextPage from the controller cache's state. The current page number lives in
 * currPage, which Next and Previous update before calling ShowPage. Several combo boxes on
 * different pages mirror one shared experiment info field and one shared sample info field, and
 * the updatingUI counter keeps programmatic selection changes from feeding back into those fields.
 * Per-interface-type settings kept in the controller data under "deviceSelectorData" can preset
 * the lock and the sample info, and GetWizardResults packages every choice into an
 * AdditionalDevicesData.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments
{
    public class AddDeviceWizard : WizardForm
    {
        // The IDs of the pages
        private const int PageSelectDevice = 0;
        /// <summary>
        /// The constructor assigns these numbers as Id to the sub-wizard and to the three
        /// WizardPage controls, and they are the values currPage holds and ShowPage receives.
        /// </summary>
        private const int PageAssociateResultsAndSamples = 1;
        private const int PageAssociateSamples = 2;
        private const int PageSelectExpInfoAndSamples = 3;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private GaltaVan.LabAssistant.UI.WizardPage selectSamplesPage;
        private GaltaVan.LabAssistant.UI.WizardPage selectExpInfoPage;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Page number currently shown; it starts at PageSelectDevice and changes only in Next and
        /// Previous.
        /// </summary>
        private int currPage;

        private DeviceInterfaceSelectorWizard devWizard;
        private System.Windows.Forms.ComboBox multiExperimentInfo;
        private System.Windows.Forms.ComboBox singleExperimentInfo;
        private System.Windows.Forms.RadioButton multiNewResultsButton;
        private System.Windows.Forms.RadioButton singleNewResultsButton;
        private System.Windows.Forms.ListBox selectedResultsList;
        private System.Windows.Forms.RadioButton selectedResultsButton;
        private System.Windows.Forms.RadioButton allResultsButton;

        // Controller
        private ExperimentControllerClientCache controllerCache;

        // Lock settings
        private DataSet deviceSelectorData;
        /// <summary>
        /// Last lock set through the public WantedLock property; it is restored to the sub-wizard
        /// whenever no stored lock exists for the selected interface type.
        /// </summary>
        private DeviceInterfaceLockType userWantedLock;

        // Info collections
        private InfoCollection[] experimentInfoCollections;
        private GaltaVan.LabAssistant.UI.WizardPage selectResultsAndSamplesPage;
        private InfoCollection[] sampleInfoCollections;
        /// <summary>
        /// Shared by the three sample info combo boxes; null stands for the "(none)" entry at index
        /// 0.
        /// </summary>
        private InfoCollection selectedSampleInfoCollection;
        /// <summary>
        /// Created on first use and refilled only while currPage is PageAssociateResultsAndSamples.
        /// </summary>
        private ArrayList selectedResults;
        private System.Windows.Forms.Label multiExpInfoLabel;
        private System.Windows.Forms.Label singleExpInfoLabel;
        private InfoCollection selectedExperimentInfoCollection;
        private System.Windows.Forms.TextBox resultsNameEdit;
        private System.Windows.Forms.Label resultsNameLabel;
        private System.Windows.Forms.CheckBox checkBox3;
        private System.Windows.Forms.ComboBox srExpInfoList;
        /// <summary>
        /// Nesting counter: while it is nonzero, the Retrieve methods ignore selection events, so
        /// the SelectedItem assignments made by UpdateSampleInfo do not overwrite the shared field
        /// they are copying from.
        /// </summary>
        private int updatingUI = 0;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox mrSampleInfoList;
        private System.Windows.Forms.ComboBox srSampleInfoList;
        private System.Windows.Forms.GroupBox mrSampleInfoGroup;
        private System.Windows.Forms.GroupBox srSampleInfoGroup;
        private System.Windows.Forms.GroupBox sreSampleInfoGroup;
        private System.Windows.Forms.ComboBox sreSampleInfoList;

        public AddDeviceWizard( ExperimentControllerClientCache controllerCache )
        {
            // Must run first, because it creates the page controls whose Id properties are set
            // below.
            InitializeComponent();

            this.controllerCache = controllerCache;

            // Create the wizard
            this.devWizard = new DeviceInterfaceSelectorWizard( new Listener( this ) );
            devWizard.Id = PageSelectDevice;

            devWizard.MultiSelect = true;
            devWizard.UserSelectLock = true;

            // Subscribed before any interface type is chosen, so every type selection passes
            // through the stored-lock lookup.
            devWizard.DeviceInterfaceTypeIdSelected += new EventHandler( OnDeviceInterfaceTypeIdSelected );

            // Interfaces that the controller cache already reports are handed to the sub-wizard as
            // excluded.
            devWizard.setExcludeInterfaces( controllerCache.GetDeviceInterfaces() );
            AddSubWizard( this.devWizard );

            currPage = PageSelectDevice;

            selectResultsAndSamplesPage.Id = PageAssociateResultsAndSamples;
            selectSamplesPage.Id = PageAssociateSamples;
            selectExpInfoPage.Id = PageSelectExpInfoAndSamples;

            experimentInfoCollections = InfoCollectionManager.GetInfoCollections( "experimentInfo" );
            sampleInfoCollections = InfoCollectionManager.GetInfoCollections( "sampleInfo" );
            // The lists are filled only after both collection arrays are loaded, since
            // InitExperimentInfoList and InitSampleInfoList add those arrays as items.
            InitExperimentInfoLists();
            InitSampleInfoLists();

            // When this entry is absent, deviceSelectorData stays null and both per-type lookups
            // are skipped.
            if( controllerCache.ControllerData.exists( "deviceSelectorData" ) )
                this.deviceSelectorData = controllerCache.ControllerData.getDataSet( "deviceSelectorData" );
        }

        /// <summary>
        /// Index 0 is always the "(none)" string, so selecting it yields null through the "as
        /// InfoCollection" casts in the Retrieve methods.
        /// </summary>
        private void InitExperimentInfoList( ComboBox expInfoList )
        {
            expInfoList.Items.Clear();
            expInfoList.Items.Add( "(none)" );
            expInfoList.Items.AddRange( this.experimentInfoCollections );
        }

        private void InitExperimentInfoLists()
        {
            InitExperimentInfoList( this.multiExperimentInfo );
            InitExperimentInfoList( this.singleExperimentInfo );
            InitExperimentInfoList( this.srExpInfoList );
        }

        private void InitSampleInfoList( ComboBox sampleInfoList )
        {
            sampleInfoList.Items.Clear();
            sampleInfoList.Items.Add( "(none)" );
            sampleInfoList.Items.AddRange( this.sampleInfoCollections );
        }

        private void InitSampleInfoLists()
        {
            InitSampleInfoList( this.mrSampleInfoList );
            InitSampleInfoList( this.srSampleInfoList );
            InitSampleInfoList( this.sreSampleInfoList );
        }

        public String WantedInterfaceTypeId
        {
            get { return devWizard.WantedInterfaceTypeId; }
            set { devWizard.WantedInterfaceTypeId = value; }
        }

        /// <summary>
        /// Chooses the lock for the newly selected interface type. A "wantedLock" integer stored
        /// for that type wins: a stored 2 becomes (DeviceInterfaceLockType)2. Otherwise, or when no
        /// selector data or type is available, userWantedLock is used.
        /// </summary>
        private void OnDeviceInterfaceTypeIdSelected( object source, EventArgs e )
        {
            bool handled = false;
            if( deviceSelectorData != null )
            {
                // The read lock covers both the existence checks and the reads, so the stored
                // entry cannot change between them.
                using( AcquiredLock readLock = deviceSelectorData.Lock( LockType.READ ) )
                {
                    String interfaceType = devWizard.getInterfaceType();
                    if( interfaceType != null && deviceSelectorData.exists( interfaceType ) )
                    {
                        DataSet interfaceData = deviceSelectorData.getDataSet( interfaceType );
                        if( interfaceData.exists( "wantedLock" ) )
                        {
                            CInteger lockInt = interfaceData.getInteger( "wantedLock" );
                            if( lockInt != null )
                            {
                                this.devWizard.WantedLock = (DeviceInterfaceLockType)lockInt.intValue();
                                handled = true;
                            }
                        }
                    }
                }
            }

            if( !handled )
                this.devWizard.WantedLock = this.userWantedLock;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The getter reads the sub-wizard, which may hold a stored per-type lock rather than the
        /// value last set here. The setter updates both the sub-wizard and the fallback field.
        /// </summary>
        public DeviceInterfaceLockType WantedLock
        {
            get { return devWizard.WantedLock; }
            set
            {
                devWizard.WantedLock = value;
                this.userWantedLock = value;
            }
        }

        public bool UserSelectLock
        {
            get { return devWizard.UserSelectLock; }
            set { devWizard.UserSelectLock = value; }
        }

        /// <summary>
        /// Setting this also moves all three experiment info combo boxes to the new value, or to
        /// "(none)" for null.
        /// </summary>
        public InfoCollection SelectedExperimentInfo
        {
            get { return this.selectedExperimentInfoCollection; }
            set
            {
                this.selectedExperimentInfoCollection = value;
                UpdateExperimentInfo();
            }
        }

        public InfoCollection SelectedSampleInfo
        {
            get { return this.selectedSampleInfoCollection; }
        }

        public DeviceInterface[] GetSelectedInterfaces()
        {
            return devWizard.getSelectedInterfaces();
        }

        private bool AllowAddSamples
        {
            get { return controllerCache.AllowAddSamples; }
        }

        /// <summary>
        /// Copies the given box's selection into the shared field, unless updatingUI shows the
        /// change came from code. Picking "(none)" stores null.
        /// </summary>
        private void RetrieveExperimentInfo( ComboBox experimentInfoList )
        {
            if( this.updatingUI != 0 )
                return;
            this.selectedExperimentInfoCollection = experimentInfoList.SelectedItem as InfoCollection;
        }

        private void RetrieveSampleInfo( ComboBox sampleInfoList )
        {
            if( this.updatingUI != 0 )
                return;
            this.selectedSampleInfoCollection = sampleInfoList.SelectedItem as InfoCollection;
        }

        /// <summary>
        /// The ListBox's SelectedItems are copied into selectedResults only on the results page,
        /// and the list is cleared first so earlier picks do not build up.
        /// </summary>
        private void RetrieveResultsContexts()
        {
            if( this.updatingUI != 0 )
                return;

            if( currPage == PageAssociateResultsAndSamples )
            {
                if( this.selectedResults == null )
                    this.selectedResults = new ArrayList();
                this.selectedResults.Clear();
                this.selectedResults.AddRange( this.selectedResultsList.SelectedItems );
            }
        }

        /// <summary>
        /// Enables or disables the three sample groups according to AllowAddSamples, then moves
        /// each sample combo box to the shared selection. The counter is raised around the
        /// assignments, so the SelectedIndexChanged handlers they trigger neither reread the boxes
        /// nor reset the field.
        /// </summary>
        private void UpdateSampleInfo()
        {
            this.updatingUI++;

            UIUtil.setEnabledRecursive( mrSampleInfoGroup, this.AllowAddSamples );
            UIUtil.setEnabledRecursive( srSampleInfoGroup, this.AllowAddSamples );
            UIUtil.setEnabledRecursive( sreSampleInfoGroup, this.AllowAddSamples );

            if( this.selectedSampleInfoCollection == null )
            {
                this.mrSampleInfoList.SelectedIndex = 0;
                this.srSampleInfoList.SelectedIndex = 0;
                this.sreSampleInfoList.SelectedIndex = 0;
            }
            else
            {
                this.mrSampleInfoList.SelectedItem = this.selectedSampleInfoCollection;
                this.srSampleInfoList.SelectedItem = this.selectedSampleInfoCollection;
                this.sreSampleInfoList.SelectedItem = this.selectedSampleInfoCollection;
            }

            this.updatingUI--;
        }

        /// <summary>
        /// This method does not raise updatingUI. An assignment that changes a box's index fires
        /// experimentInfo_SelectedIndexChanged, which rereads that box into the shared field and
        /// calls this method again until all three boxes show the same value.
        /// </summary>
        private void UpdateExperimentInfo()
        {
            if( this.selectedExperimentInfoCollection == null )
            {
                this.singleExperimentInfo.SelectedIndex = 0;
                this.multiExperimentInfo.SelectedIndex = 0;
                this.srExpInfoList.SelectedIndex = 0;
            }
            else
            {
                this.singleExperimentInfo.SelectedItem = this.selectedExperimentInfoCollection;
                this.multiExperimentInfo.SelectedItem = this.selectedExperimentInfoCollection;
                this.srExpInfoList.SelectedItem = this.selectedExperimentInfoCollection;
            }
        }

        /// <summary>
        /// Refreshes the controls of the page just shown. Next and Previous set currPage before
        /// ShowPage, so the switch sees the new page.
        /// </summary>
        protected override void  OnSelectedPageChanged(EventArgs e)
        {
            base.OnSelectedPageChanged(e);

            switch( currPage )
            {
                case PageAssociateSamples:
                    UpdateSampleInfo();
                    break;

                case PageSelectExpInfoAndSamples:
                    UpdateExperimentInfo();
                    UpdateSampleInfo();
                    break;
            }
        }

        /// <summary>
        /// Called through Listener when the device selection changes. If selector data holds a
        /// "sampleInfoCollection" for the current interface type, that collection becomes the
        /// shared sample selection. A DataSetException goes to Unexpected.exception and leaves the
        /// selection unchanged.
        /// </summary>
        private void DeviceInterfacesSelectionChanged()
        {
            if( deviceSelectorData != null )
            {
                // A write lock is taken here, although the block only reads from the data set.
                using( AcquiredLock dataLock = deviceSelectorData.Lock( LockType.WRITE ) )
                {
                    try
                    {
                        String interfaceType = devWizard.getInterfaceType();
                        if( interfaceType != null && deviceSelectorData.exists( interfaceType ) )
                        {
                            DataSet interfaceData = deviceSelectorData.getDataSet( interfaceType );
                            if( interfaceData.exists( "sampleInfoCollection" ) )
                            {
                                Value sampleInfoValue = interfaceData.getValue( "sampleInfoCollection" );
                                selectedSampleInfoCollection = InfoCollection.FromDataSet( sampleInfoValue );
                            }
                        }
                    }
                    catch( DataSetException x )
                    {
                        Unexpected.exception( x );
                    }
                }
            }
        }

        public override void Start()
        {
            ShowPage( this.currPage, WizardDirection.Forward );
        }

        /// <summary>
        /// Returns -1 for "no next page". From the device page with nothing selected it returns -1.
        /// If the experiment has no general info and the controller allows initializing it, the
        /// result is PageSelectExpInfoAndSamples (3); otherwise it is PageAssociateSamples (2).
        /// Every other page returns -1.
        /// </summary>
        private int GetNextPage()
        {
            int oldPage = this.currPage;

            switch( oldPage )
            {

                case PageSelectDevice:
                    if( devWizard.getSelectedInterfaces().Length == 0 )
                        return -1;
                    else if( !this.controllerCache.ExperimentInfo.HasGeneralInfo && controllerCache.AllowInitGeneralExperimentInfo )
                        return PageSelectExpInfoAndSamples;
                    else
                        return PageAssociateSamples;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Each follow-up page leads back to the device page; the device page itself has no
        /// previous page.
        /// </summary>
        private int GetPreviousPage()
        {
            switch( this.currPage )
            {
                case PageAssociateResultsAndSamples:
                case PageAssociateSamples:
                case PageSelectExpInfoAndSamples:
                    return PageSelectDevice;

                default:
                    return -1;
            }
        }

        public override void Next()
        {
            int newPage = GetNextPage();
            // A -1 from GetNextPage leaves the wizard where it is.
            if( newPage != currPage && newPage != -1 )
            {
                currPage = newPage;
                ShowPage( currPage, WizardDirection.Forward );
            }
        }

        public override void Previous()
        {
            int newPage = GetPreviousPage();
            if( newPage != currPage && newPage != -1 )
            {
                currPage = newPage;
                ShowPage( currPage, WizardDirection.Backward );
            }
        }

        public override void Finish()
        {
            this.DialogResult = DialogResult.OK;
        }

        public override bool IsFirstPage
        {
            get { return this.currPage == PageSelectDevice; }
        }

        /// <summary>
        /// Returns false on every page; the end of the wizard shows only through NextEnabled and
        /// FinishEnabled.
        /// </summary>
        public override bool IsLastPage
        {
            get { return false; }
        }

        public override bool NextEnabled
        {
            get { return GetNextPage() != -1; }
        }

        public override bool PreviousEnabled
        {
            get { return this.currPage != PageSelectDevice; }
        }

        /// <summary>
        /// On the device page with two interfaces selected and general info present, GetNextPage
        /// returns 2, so Finish stays disabled until the samples page. There GetNextPage returns -1
        /// and Finish is enabled. With no interfaces selected, Finish is always disabled.
        /// </summary>
        public override bool FinishEnabled
        {
            get
            {
                if( currPage == PageSelectDevice && devWizard.getSelectedInterfaces().Length == 0 )
                    return false;
                else
                    return GetNextPage() == -1;
            }
        }

        public override String NextConfirmationMessage
        {
            get { return null; }
        }

        public override String NextDescription
        {
            get { return null; }
        }

        public override String NextText
        {
            get { return null; }
        }

        /// <summary>
        /// One ValueMarshaller is built per selected interface, in the sub-wizard's order, from
        /// DeviceInterfaceManager.getRecreationData.
        /// </summary>
        public AdditionalDevicesData GetWizardResults()
        {
            AdditionalDevicesData data = new AdditionalDevicesData();

            DeviceInterface[] devices = this.GetSelectedInterfaces();
            ValueMarshaller[] devRecreationData = new ValueMarshaller[devices.Length];
            for( int i = 0; i < devices.Length; i++ )
            {
                devRecreationData[i] = new ValueMarshaller( DeviceInterfaceManager.getRecreationData( devices[i] ) );
            }

            data.DeviceInterfaceRecreationDatas = devRecreationData;
            data.ExperimentInfoCollection = selectedExperimentInfoCollection;
            // When the controller cache does not allow adding samples, no sample info is passed
            // on, even if a collection was preset from stored selector data.
            data.SampleInfoCollection = this.AllowAddSamples ? this.selectedSampleInfoCollection : null;
            data.WantedLock = this.WantedLock;

            return data;
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.selectResultsAndSamplesPage = new GaltaVan.LabAssistant.UI.WizardPage();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.resultsNameEdit = new System.Windows.Forms.TextBox();
            this.resultsNameLabel = new System.Windows.Forms.Label();
            this.multiExperimentInfo = new System.Windows.Forms.ComboBox();
            this.multiExpInfoLabel = new System.Windows.Forms.Label();
            this.singleExperimentInfo = new System.Windows.Forms.ComboBox();
            this.singleExpInfoLabel = new System.Windows.Forms.Label();
            this.multiNewResultsButton = new System.Windows.Forms.RadioButton();
            this.singleNewResultsButton = new System.Windows.Forms.RadioButton();
            this.selectedResultsList = new System.Windows.Forms.ListBox();
            this.selectedResultsButton = new System.Windows.Forms.RadioButton();
            this.allResultsButton = new System.Windows.Forms.RadioButton();
            this.mrSampleInfoGroup = new System.Windows.Forms.GroupBox();
            this.mrSampleInfoList = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.selectSamplesPage = new GaltaVan.LabAssistant.UI.WizardPage();
            this.srSampleInfoGroup = new System.Windows.Forms.GroupBox();
            this.srSampleInfoList = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.selectExpInfoPage = new GaltaVan.LabAssistant.UI.WizardPage();
            this.sreSampleInfoGroup = new System.Windows.Forms.GroupBox();
            this.sreSampleInfoList = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.checkBox3 = new System.Windows.Forms.CheckBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.srExpInfoList = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.selectResultsAndSamplesPage.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.mrSampleInfoGroup.SuspendLayout();
            this.selectSamplesPage.SuspendLayout();
            this.srSampleInfoGroup.SuspendLayout();
            this.selectExpInfoPage.SuspendLayout();
            this.sreSampleInfoGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // selectResultsAndSamplesPage
            // 
            this.selectResultsAndSamplesPage.Controls.Add(this.checkBox1);
            this.selectResultsAndSamplesPage.Controls.Add(this.label3);
            this.selectResultsAndSamplesPage.Controls.Add(this.groupBox1);
            this.selectResultsAndSamplesPage.Controls.Add(this.mrSampleInfoGroup);
            this.selectResultsAndSamplesPage.Location = new System.Drawing.Point(0, 0);
            this.selectResultsAndSamplesPage.Name = "selectResultsAndSamplesPage";
            this.selectResultsAndSamplesPage.Size = new System.Drawing.Size(722, 402);
            this.selectResultsAndSamplesPage.TabIndex = 4;
            this.selectResultsAndSamplesPage.Visible = false;
            // 
            // checkBox1
            // 
            this.checkBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBox1.Checked = true;
            this.checkBox1.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox1.Location = new System.Drawing.Point(10, 372);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(474, 24);
            this.checkBox1.TabIndex = 17;
            this.checkBox1.Text = "Use the same settings for all \"Calorimeters\" added to this experiment.";
            this.checkBox1.Visible = false;
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label3.Location = new System.Drawing.Point(10, 10);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(366, 23);
            this.label3.TabIndex = 16;
            this.label3.Text = "Select associated results files and sample infos";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.resultsNameEdit);
            this.groupBox1.Controls.Add(this.resultsNameLabel);
            this.groupBox1.Controls.Add(this.multiExperimentInfo);
            this.groupBox1.Controls.Add(this.multiExpInfoLabel);
            this.groupBox1.Controls.Add(this.singleExperimentInfo);
            this.groupBox1.Controls.Add(this.singleExpInfoLabel);
            this.groupBox1.Controls.Add(this.multiNewResultsButton);
            this.groupBox1.Controls.Add(this.singleNewResultsButton);
            this.groupBox1.Controls.Add(this.selectedResultsList);
            this.groupBox1.Controls.Add(this.selectedResultsButton);
            this.groupBox1.Controls.Add(this.allResultsButton);
            this.groupBox1.Location = new System.Drawing.Point(10, 40);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(332, 280);
            this.groupBox1.TabIndex = 30;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Associated results file(s)";
            // 
            // resultsNameEdit
            // 
            this.resultsNameEdit.Location = new System.Drawing.Point(112, 186);
            this.resultsNameEdit.Name = "resultsNameEdit";
            this.resultsNameEdit.Size = new System.Drawing.Size(210, 20);
            this.resultsNameEdit.TabIndex = 41;
            this.resultsNameEdit.Text = "";
            // 
            // resultsNameLabel
            // 
            this.resultsNameLabel.Location = new System.Drawing.Point(24, 190);
            this.resultsNameLabel.Name = "resultsNameLabel";
            this.resultsNameLabel.Size = new System.Drawing.Size(100, 16);
            this.resultsNameLabel.TabIndex = 40;
            this.resultsNameLabel.Text = "Results name:";
            // 
            // multiExperimentInfo
            // 
            this.multiExperimentInfo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.multiExperimentInfo.Location = new System.Drawing.Point(112, 242);
            this.multiExperimentInfo.Name = "multiExperimentInfo";
            this.multiExperimentInfo.Size = new System.Drawing.Size(212, 21);
            this.multiExperimentInfo.TabIndex = 39;
            this.multiExperimentInfo.SelectedIndexChanged += new System.EventHandler(this.experimentInfo_SelectedIndexChanged);
            // 
            // multiExpInfoLabel
            // 
            this.multiExpInfoLabel.Location = new System.Drawing.Point(24, 244);
            this.multiExpInfoLabel.Name = "multiExpInfoLabel";
            this.multiExpInfoLabel.Size = new System.Drawing.Size(86, 23);
            this.multiExpInfoLabel.TabIndex = 38;
            this.multiExpInfoLabel.Text = "Experiment info:";
            // 
            // singleExperimentInfo
            // 
            this.singleExperimentInfo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.singleExperimentInfo.Location = new System.Drawing.Point(112, 160);
            this.singleExperimentInfo.Name = "singleExperimentInfo";
            this.singleExperimentInfo.Size = new System.Drawing.Size(212, 21);
            this.singleExperimentInfo.TabIndex = 36;
            this.singleExperimentInfo.SelectedIndexChanged += new System.EventHandler(this.experimentInfo_SelectedIndexChanged);
            // 
            // singleExpInfoLabel
            // 
            this.singleExpInfoLabel.Location = new System.Drawing.Point(24, 163);
            this.singleExpInfoLabel.Name = "singleExpInfoLabel";
            this.singleExpInfoLabel.Size = new System.Drawing.Size(88, 14);
            this.singleExpInfoLabel.TabIndex = 35;
            this.singleExpInfoLabel.Text = "Experiment info:";
            // 
            // multiNewResultsButton
            // 
            this.multiNewResultsButton.Location = new System.Drawing.Point(10, 218);
            this.multiNewResultsButton.Name = "multiNewResultsButton";
            this.multiNewResultsButton.Size = new System.Drawing.Size(226, 16);
            this.multiNewResultsButton.TabIndex = 34;
            this.multiNewResultsButton.Text = "A new results file for each Calorimeter";
            // 
            // singleNewResultsButton
            // 
            this.singleNewResultsButton.Location = new System.Drawing.Point(10, 140);
            this.singleNewResultsButton.Name = "singleNewResultsButton";
            this.singleNewResultsButton.Size = new System.Drawing.Size(150, 16);
            this.singleNewResultsButton.TabIndex = 33;
            this.singleNewResultsButton.Text = "A single new results file";
            // 
            // selectedResultsList
            // 
            this.selectedResultsList.Items.AddRange(new object[] {
                                                                     "Ch1",
                                                                     "Ch2"});
            this.selectedResultsList.Location = new System.Drawing.Point(28, 66);
            this.selectedResultsList.Name = "selectedResultsList";
            this.selectedResultsList.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this.selectedResultsList.Size = new System.Drawing.Size(162, 69);
            this.selectedResultsList.TabIndex = 32;
            this.selectedResultsList.SelectedIndexChanged += new System.EventHandler(this.selectedResultsList_SelectedIndexChanged);
            // 
            // selectedResultsButton
            // 
            this.selectedResultsButton.Location = new System.Drawing.Point(10, 48);
            this.selectedResultsButton.Name = "selectedResultsButton";
            this.selectedResultsButton.Size = new System.Drawing.Size(150, 16);
            this.selectedResultsButton.TabIndex = 31;
            this.selectedResultsButton.Text = "Selected results files";
            // 
            // allResultsButton
            // 
            this.allResultsButton.Location = new System.Drawing.Point(10, 24);
            this.allResultsButton.Name = "allResultsButton";
            this.allResultsButton.Size = new System.Drawing.Size(274, 16);
            this.allResultsButton.TabIndex = 30;
            this.allResultsButton.Text = "All results files (including results files added later)";
            // 
            // mrSampleInfoGroup
            // 
            this.mrSampleInfoGroup.Controls.Add(this.mrSampleInfoList);
            this.mrSampleInfoGroup.Controls.Add(this.label2);
            this.mrSampleInfoGroup.Location = new System.Drawing.Point(352, 40);
            this.mrSampleInfoGroup.Name = "mrSampleInfoGroup";
            this.mrSampleInfoGroup.Size = new System.Drawing.Size(334, 82);
            this.mrSampleInfoGroup.TabIndex = 33;
            this.mrSampleInfoGroup.TabStop = false;
            this.mrSampleInfoGroup.Text = "Associated sample infos";
            // 
            // mrSampleInfoList
            // 
            this.mrSampleInfoList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mrSampleInfoList.Location = new System.Drawing.Point(10, 44);
            this.mrSampleInfoList.Name = "mrSampleInfoList";
            this.mrSampleInfoList.Size = new System.Drawing.Size(318, 21);
            this.mrSampleInfoList.TabIndex = 32;
            this.mrSampleInfoList.SelectedIndexChanged += new System.EventHandler(this.sampleInfoList_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(318, 23);
            this.label2.TabIndex = 31;
            this.label2.Text = "New sample info to add for each Calorimeter:";
            // 
            // selectSamplesPage
            // 
            this.selectSamplesPage.Controls.Add(this.srSampleInfoGroup);
            this.selectSamplesPage.Controls.Add(this.checkBox2);
            this.selectSamplesPage.Controls.Add(this.label1);
            this.selectSamplesPage.Location = new System.Drawing.Point(0, 0);
            this.selectSamplesPage.Name = "selectSamplesPage";
            this.selectSamplesPage.Size = new System.Drawing.Size(722, 402);
            this.selectSamplesPage.TabIndex = 5;
            this.selectSamplesPage.Visible = false;
            // 
            // srSampleInfoGroup
            // 
            this.srSampleInfoGroup.Controls.Add(this.srSampleInfoList);
            this.srSampleInfoGroup.Controls.Add(this.label4);
            this.srSampleInfoGroup.Location = new System.Drawing.Point(10, 40);
            this.srSampleInfoGroup.Name = "srSampleInfoGroup";
            this.srSampleInfoGroup.Size = new System.Drawing.Size(334, 82);
            this.srSampleInfoGroup.TabIndex = 34;
            this.srSampleInfoGroup.TabStop = false;
            this.srSampleInfoGroup.Text = "Associated sample infos";
            // 
            // srSampleInfoList
            // 
            this.srSampleInfoList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.srSampleInfoList.Location = new System.Drawing.Point(10, 44);
            this.srSampleInfoList.Name = "srSampleInfoList";
            this.srSampleInfoList.Size = new System.Drawing.Size(318, 21);
            this.srSampleInfoList.TabIndex = 32;
            this.srSampleInfoList.SelectedIndexChanged += new System.EventHandler(this.sampleInfoList_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(10, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(318, 23);
            this.label4.TabIndex = 31;
            this.label4.Text = "New sample info to add for each Calorimeter:";
            // 
            // checkBox2
            // 
            this.checkBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBox2.Checked = true;
            this.checkBox2.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox2.Location = new System.Drawing.Point(10, 372);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(474, 24);
            this.checkBox2.TabIndex = 32;
            this.checkBox2.Text = "Use the same settings for all \"Calorimeters\" added to this experiment.";
            this.checkBox2.Visible = false;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label1.Location = new System.Drawing.Point(10, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(366, 23);
            this.label1.TabIndex = 31;
            this.label1.Text = "Select associated sample infos";
            // 
            // selectExpInfoPage
            // 
            this.selectExpInfoPage.Controls.Add(this.sreSampleInfoGroup);
            this.selectExpInfoPage.Controls.Add(this.checkBox3);
            this.selectExpInfoPage.Controls.Add(this.label8);
            this.selectExpInfoPage.Controls.Add(this.label7);
            this.selectExpInfoPage.Controls.Add(this.srExpInfoList);
            this.selectExpInfoPage.Controls.Add(this.label6);
            this.selectExpInfoPage.Location = new System.Drawing.Point(0, 0);
            this.selectExpInfoPage.Name = "selectExpInfoPage";
            this.selectExpInfoPage.Size = new System.Drawing.Size(722, 402);
            this.selectExpInfoPage.TabIndex = 6;
            this.selectExpInfoPage.Visible = false;
            // 
            // sreSampleInfoGroup
            // 
            this.sreSampleInfoGroup.Controls.Add(this.sreSampleInfoList);
            this.sreSampleInfoGroup.Controls.Add(this.label5);
            this.sreSampleInfoGroup.Location = new System.Drawing.Point(10, 98);
            this.sreSampleInfoGroup.Name = "sreSampleInfoGroup";
            this.sreSampleInfoGroup.Size = new System.Drawing.Size(334, 82);
            this.sreSampleInfoGroup.TabIndex = 45;
            this.sreSampleInfoGroup.TabStop = false;
            this.sreSampleInfoGroup.Text = "Associated sample infos";
            // 
            // sreSampleInfoList
            // 
            this.sreSampleInfoList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sreSampleInfoList.Location = new System.Drawing.Point(10, 44);
            this.sreSampleInfoList.Name = "sreSampleInfoList";
            this.sreSampleInfoList.Size = new System.Drawing.Size(318, 21);
            this.sreSampleInfoList.TabIndex = 32;
            this.sreSampleInfoList.SelectedIndexChanged += new System.EventHandler(this.sampleInfoList_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(10, 24);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(318, 23);
            this.label5.TabIndex = 31;
            this.label5.Text = "New sample info to add for each Calorimeter:";
            // 
            // checkBox3
            // 
            this.checkBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBox3.Checked = true;
            this.checkBox3.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox3.Location = new System.Drawing.Point(10, 372);
            this.checkBox3.Name = "checkBox3";
            this.checkBox3.Size = new System.Drawing.Size(474, 24);
            this.checkBox3.TabIndex = 44;
            this.checkBox3.Text = "Use the same settings for all \"Calorimeters\" added to this experiment.";
            this.checkBox3.Visible = false;
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(10, 40);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(396, 23);
            this.label8.TabIndex = 42;
            this.label8.Text = "A results file has to be created, please select experiment info to use.";
            // 
            // label7
            // 
            this.label7.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label7.Location = new System.Drawing.Point(10, 10);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(366, 23);
            this.label7.TabIndex = 41;
            this.label7.Text = "Select experiment and sample info";
            // 
            // srExpInfoList
            // 
            this.srExpInfoList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.srExpInfoList.Location = new System.Drawing.Point(100, 66);
            this.srExpInfoList.Name = "srExpInfoList";
            this.srExpInfoList.Size = new System.Drawing.Size(212, 21);
            this.srExpInfoList.TabIndex = 40;
            this.srExpInfoList.SelectedIndexChanged += new System.EventHandler(this.experimentInfo_SelectedIndexChanged);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(10, 70);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(86, 14);
            this.label6.TabIndex = 39;
            this.label6.Text = "Experiment info:";
            // 
            // AddDeviceWizard
            // 
            this.AllowCancel = true;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(722, 442);
            this.Controls.Add(this.selectResultsAndSamplesPage);
            this.Controls.Add(this.selectSamplesPage);
            this.Controls.Add(this.selectExpInfoPage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddDeviceWizard";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Add Device";
            this.Controls.SetChildIndex(this.selectExpInfoPage, 0);
            this.Controls.SetChildIndex(this.selectSamplesPage, 0);
            this.Controls.SetChildIndex(this.selectResultsAndSamplesPage, 0);
            this.selectResultsAndSamplesPage.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.mrSampleInfoGroup.ResumeLayout(false);
            this.selectSamplesPage.ResumeLayout(false);
            this.srSampleInfoGroup.ResumeLayout(false);
            this.selectExpInfoPage.ResumeLayout(false);
            this.sreSampleInfoGroup.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Shared by all three experiment info boxes, so a choice on any page reaches the other two
        /// through UpdateExperimentInfo.
        /// </summary>
        private void experimentInfo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.RetrieveExperimentInfo( (ComboBox)sender );
            UpdateExperimentInfo();
        }

        private void selectedResultsList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.RetrieveResultsContexts();
        }

        /// <summary>
        /// Shared by all three sample info boxes. The RetrieveSampleInfo call is skipped while
        /// updatingUI is nonzero, but UpdateSampleInfo still runs nested inside the outer update.
        /// </summary>
        private void sampleInfoList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.RetrieveSampleInfo( (ComboBox)sender );
            this.UpdateSampleInfo();
        }

        /// <summary>
        /// Adapter that the sub-wizard calls back, which forwards selection changes to the private
        /// DeviceInterfacesSelectionChanged of the owning wizard.
        /// </summary>
        private sealed class Listener : IDeviceInterfaceSelectorWizardListener
        {
            private AddDeviceWizard owner;

            internal Listener( AddDeviceWizard owner )
            {
                this.owner = owner;
            }

            #region IDeviceInterfaceSelectorWizardListener Members
            public void SelectionChanged( DeviceInterfaceSelectorWizard source )
            {
                owner.DeviceInterfacesSelectionChanged();
            }
            #endregion
        }
    }
}
