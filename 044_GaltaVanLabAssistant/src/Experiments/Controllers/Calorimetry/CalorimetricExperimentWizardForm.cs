/*
 * Hosts the calorimetry experiment wizard, turning each calorimetry page number into the control
 * shown on that page and handing every other page to the base wizard form. Calorimeter signal
 * tables, device accessors, device interfaces, sections and the experiment root all come from the
 * wizard's client cache, which the constructor takes from the base class. The wizard settings are
 * published through a data set under the key "wizSettings", and that entry is refreshed whenever
 * an experiment is transferred. Button captions, wait messages and the confirmation text change
 * with the current page, and the huge-reduction page is stopped before the wizard moves on from
 * it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Shared;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.ExperimentsClient;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Reports;
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
    public class CalorimetricExperimentWizardForm : 
        GaltaVan.LabAssistant.Experiments.Controllers.ExperimentWizardForm,
        GaltaVan.DataSets.IDataSetProvider
    {
        #region Fields

        private System.ComponentModel.IContainer components = null;

        // the form data set
        private DataSet formDataset;

        /// <summary>
        /// Typed view of the base form's ClientCache, set only when a wizard is supplied. Nearly
        /// every member below reads it.
        /// </summary>
        CalorimetricExperimentWizardClientCache clientCache;
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public CalorimetricExperimentWizardForm() :this(null)
        {
            // The chained constructor has already passed a null wizard, so clientCache and
            // formDataset stay null on this path. Only designer-safe members may be used on a form
            // built this way.
            InitializeComponent();
        }

        /// <summary>
        /// Construction
        /// </summary>
        public CalorimetricExperimentWizardForm(CalorimetricExperimentWizard wizard) : base(wizard)
        {
            InitializeComponent();
            if(wizard != null)
            {
                // The cast assumes that a CalorimetricExperimentWizard always yields a
                // CalorimetricExperimentWizardClientCache. Any other cache type throws
                // InvalidCastException here.
                clientCache = (CalorimetricExperimentWizardClientCache)ClientCache;
                formDataset = new GaltaVan.DataSets.DataSet();
                // Registers the settings under "wizSettings" so that IDataSetProvider consumers
                // can find them by name. OnExperimentTransferred replaces this same key later.
                formDataset.addValue(WizardSettings, "wizSettings");
            }
        }

        protected override void OnExperimentTransferred()
        {
            // Replace value
            formDataset.replaceValue(WizardSettings, "wizSettings");
            base.OnExperimentTransferred();
        }
        #endregion

        #region Wizard Controller

        /// <summary>
        /// Get wizard controller
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CalorimetricExperimentWizard Wizard
        {
            get {return clientCache.Wizard;}
        }
        #endregion

        #region Signal Tables & Devices

        #region Signal Tables
        /// <summary>
        /// Gets the signal table for the interface with the specified index.
        /// </summary>
        /// <param name="index">The index of the interface.</param>
        protected TableValue GetCalorimeterSignalTable(int index)
        {
            return clientCache.GetCalorimeterSignalTable(index);
        }

        /// <summary>
        /// Gets the signal tables for all device interfaces.
        /// </summary>
        /// <returns>The signal tables for all device interfaces.</returns>
        protected TableValue[] GetCalorimeterSignalTables()
        {
            return clientCache.GetCalorimeterSignalTables();
        }
        #endregion

        #region DeviceAccessors

        /// <summary>
        /// Gets the device accessor for the interface with the specified index.
        /// </summary>
        /// <param name="index">The index of the interface.</param>
        protected IDeviceInterfaceDataAccessor GetCalorimeterAccessor(int index)
        {
            return clientCache.GetCalorimeterAccessor(index);
        }

        /// <summary>
        /// Gets the device accessors for all device interfaces.
        /// </summary>
        /// <returns>The device accessors for all device interfaces.</returns>
        protected IDeviceInterfaceDataAccessor[] GetCalorimeterAccessors()
        {
            return clientCache.GetCalorimeterAccessors();
        }
        #endregion

        #region Device Interface
        /// <summary>
        /// Gets the device interface with the specified index.
        /// </summary>
        /// <param name="index">The index of the interface.</param>
        /// <returns>The interface device.</returns>
        protected DeviceInterface GetCalorimeterDeviceInterface(int index)
        {
            return clientCache.GetCalorimeterInterface(index);
        }

        /// <summary>
        /// Gets the devices interfaces for all devices.
        /// </summary>
        protected DeviceInterface[] GetCalorimeterDeviceInterfaces()
        {
            // The array is sized from NumCalorimeters and filled index by index through
            // GetCalorimeterDeviceInterface. With zero calorimeters the result is an empty array,
            // not null.
            DeviceInterface[] interfaces = new DeviceInterface[clientCache.NumCalorimeters];
            for(int n=0; n<interfaces.Length; n++)
            {
                interfaces[n] = GetCalorimeterDeviceInterface(n);
            }
            return interfaces;
        }
        #endregion

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        protected int NumCalorimeters
        {
            get
            {
                return clientCache.NumCalorimeters;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        protected TableSectionsValue Sections
        {
            get
            {
                return clientCache.Sections;
            }
        }

        #endregion

        #region IDataSetProvider Members

        DataSet IDataSetProvider.getDataSet()
        {
            return formDataset;
        }
        #endregion

        #region Wizard form page controls
        /// <summary>Creates the wait for baseline.</summary>
        /// <param name="pageNo">The (fixed) page number.</param>
        /// <returns>The wait for baseline control.</returns>
        private WaitForStabilityControl GetWaitForBaselineControl(int pageNo)
        {
            string title;
            string autoStartEnableName;
            // Only BeginInitialBaseline selects the initial-baseline strings. Every other page
            // number, BeginFinalBaseline included, falls through to the final-baseline title and
            // setting key.
            if(pageNo == WizardPageConstants.BeginInitialBaseline)
            {
                title = "initialBaselineWait";
                autoStartEnableName = "initialBaseline.autoStartUsingConditions";
            }
            else
            {
                title = "finalBaselineWait";
                autoStartEnableName = "finalBaseline.autoStartUsingConditions";
            }

            try
            {
                WaitForStabilityControl control = null;
                // The control shares clientCache and its StabilityShowSignalsState, so the choice
                // of which signals are shown is common to every stability page built from the same
                // cache.
                control = new WaitForStabilityControl(Wizard.SignalConditionsData, Wizard.CommonDeviceSignalConditionsProvider, clientCache, null, clientCache.StabilityShowSignalsState);
                control.Text = LabAssistantResources.GetDefaultString(title);
                control.EnableSignalConditionsText = LabAssistantResources.GetDefaultString("cew_AutostartBaseline");
                // getValue looks up the dotted setting path in WizardSettings and can throw
                // DataSetException. The cast to BooleanValue sits outside that catch, so a value
                // of another type throws InvalidCastException instead.
                control.EnableSignalConditionsValue = (BooleanValue)WizardSettings.getValue(autoStartEnableName);
                return control;
            }
            catch (DataSetException e)
            {
                // A DataSetException is reported through Unexpected.exception, and the method then
                // returns null. ShowPage passes that null on unchanged.
                Unexpected.exception(e);
            }
            return null;

        }
        
        /// <summary>Creates the obtaining baseline control.</summary>
        /// <returns>The baseline control.</returns>
        protected ObtainingBaselineControl GetObtainingBaselineControl(int pageNo)
        {
            string title;
            string durationName;
            // The selection mirrors GetWaitForBaselineControl: only EndInitialBaseline picks the
            // initial-baseline keys, and any other page number gets the final-baseline ones.
            // Unlike that method there is no catch here, so a DataSetException from getValue
            // reaches the caller.
            if(pageNo == WizardPageConstants.EndInitialBaseline)
            {
                title = "initialBaseline";
                durationName = "initialBaseline.baselineDuration";
            }
            else
            {
                title = "finalBaseline";
                durationName = "finalBaseline.baselineDuration";
            }

            // The FloatValue taken from "<phase>.baselineDuration" is handed to the control as the
            // configured baseline length. BaselineShowSignalsState is shared across both baseline
            // phases through the cache.
            return new ObtainingBaselineControl(Wizard.BaselineDataProvider, clientCache, null, (FloatValue)WizardSettings.getValue(durationName), clientCache.BaselineShowSignalsState)
            {
                Text = LabAssistantResources.GetDefaultString(title)
            };
        }

        /// <summary>
        /// Creates the exp info page.
        /// </summary>
        private Control CreateExpInfoPage()
        {
            ExperimentRootReference root = clientCache.ExperimentRootReference;

            return new ExpInfoPageForm(root);
        }

        protected virtual Control CreateAboutToStartPage()
        {
            // Derived forms must override this method. Reaching the AboutToBeginPhysicalProcess
            // page with the base version throws NotImplementedException.
            throw new NotImplementedException("Derived Wizard form has failed to implement CreateAboutToStartPage");
        }

        public override void Next()
        {
            int currentPage=CurrentPage;
            switch(currentPage)
            {
                // Leaving the huge-reduction page stops the hosted HugeReductionPage before
                // base.Next navigates away. The page is looked up as the first child control of
                // the selected wizard page.
                case WizardPageConstants.HugeReductionPage:
                    {
                        WizardPage page = SelectedPage;
                        // The count check and the "as" cast let pages without children, or with
                        // some other first control, skip the Stop call without throwing.
                        if(page.Controls.Count>0)
                        {
                            HugeReductionPage reductionPage = page.Controls[0] as HugeReductionPage;
                            if(reductionPage!=null)
                            {
                                reductionPage.Stop();
                            }
                        }
                    }
                    break;
            }
            
            base.Next ();
        }

        private Control CreateHugeReductionPage()
        {
            return new HugeReductionPage(clientCache);
        }

        private Control CreateHugeReductionProgressPage()
        {
            return new HugeReductionProgressPage(clientCache);
        }


        public override void ShowPage(int pageNo, WizardDirection direction)
        {
            ObtainingBaselineControl control;
            switch(pageNo)
            {
                
                case WizardPageConstants.ViewExperimentInformation:
                    // Each case builds a new control whenever the page is shown, so earlier page
                    // controls are not reused. Each call also passes true as the last argument of
                    // the base ShowPage.
                    ShowPage(CreateExpInfoPage(), true);
                    break;
                    
                case WizardPageConstants.CriticalTemperatureRange:
                    ShowPage(new CriticalTemperatureRangePage(clientCache), true);
                    break;

                case WizardPageConstants.PerformSystemCalibration:
                    ShowPage(new PerformingCalibrationForm(clientCache, clientCache.StabilityShowSignalsState), true);
                    break;
                    
                case WizardPageConstants.BeginInitialBaseline:
                case WizardPageConstants.BeginFinalBaseline:
                    // The baseline pages use the ShowPage overload that takes an extra page number
                    // and pass DecideOnResults to it. The start and end of both the initial and
                    // the final baseline share this value.
                    ShowPage(GetWaitForBaselineControl(pageNo), WizardPageConstants.DecideOnResults, true);
                    break;
                    
                case WizardPageConstants.EndInitialBaseline:
                case WizardPageConstants.EndFinalBaseline:
                    control = GetObtainingBaselineControl(pageNo);
                    ShowPage(control, WizardPageConstants.DecideOnResults, true);                   
                    break;
                
                case WizardPageConstants.DecideOnResults:
                    ShowPage(new DecideOnResultsPage(), true);
                    break;
                    
                case WizardPageConstants.DefineNormalizedSignal:
                    ShowPage(new DefineNormalizedSignalPage(Wizard), true);
                    break;
                    
                case WizardPageConstants.AboutToBeginPhysicalProcess:
                      ShowPage(CreateAboutToStartPage(), true);
                    break;
                    
                case WizardPageConstants.HugeReductionPage:
                    ShowPage(CreateHugeReductionPage(), true);
                    break;
                    
                case WizardPageConstants.HugeReductionProgressPage:
                    ShowPage(CreateHugeReductionProgressPage(), true);
                    break;

                // Page numbers not listed here, AddCalorimeters among them, are shown by the base
                // wizard form.
                default:
                    base.ShowPage (pageNo, direction);
                    break;
            }
        }

        public override string NextText 
        {
            get 
            {
                // The designer builds the form through the parameterless constructor with no
                // wizard. Returning early keeps this getter from reading page state or resources
                // in that case, and the same guard appears in the other text properties.
                if(DesignMode) return "";
                switch(CurrentPage)
                {
                    case WizardPageConstants.BeginInitialBaseline:
                    case WizardPageConstants.BeginFinalBaseline:
                        // Start-baseline pages relabel Next as "manualStart", because Next starts
                        // the baseline by hand instead of waiting for the automatic start
                        // conditions. End-baseline pages label it "endBaseline".
                        return LabAssistantResources.GetDefaultString("manualStart");
                    case WizardPageConstants.EndInitialBaseline:
                    case WizardPageConstants.EndFinalBaseline:
                        return LabAssistantResources.GetDefaultString("endBaseline");
                    case WizardPageConstants.AboutToBeginPhysicalProcess:
                        return LabAssistantResources.GetDefaultString("start");
                    default:
                        return base.NextText;
                }
            }
        }

        public override string NextWaitMessage 
        {
            get
            {
                if(DesignMode) return "";
                int currentPage=CurrentPage;

                // Only moving forward from AddCalorimeters gets a custom wait text. Every other
                // page keeps the base message.
                if (currentPage==WizardPageConstants.AddCalorimeters)
                {
                    return "Please wait while adding calorimeters...";
                }
                else
                {
                    return base.NextWaitMessage;
                }
            }
        }


        public override string PreviousWaitMessage 
        {
            get
            {
                if (DesignMode) return "";
                // Going back is judged by the page the wizard would return to, not by the current
                // page. Stepping back onto AddCalorimeters therefore shows the text about removing
                // calorimeters.
                int previousPage = Wizard.GetPreviousPage();

                if (previousPage == WizardPageConstants.AddCalorimeters)
                {
                    return "Please wait while removing calorimeters...";
                }
                else
                {
                    return base.PreviousWaitMessage;
                }
            }
        }

        public override string NextConfirmationMessage
        {
            get
            {
                if(DesignMode) return "";
                switch(CurrentPage)
                {
                    case WizardPageConstants.EndInitialBaseline:
                   case WizardPageConstants.EndFinalBaseline:
                        // Pressing Next on an end-baseline page cuts the baseline short, so the
                        // user is asked to confirm first. Every other page defers to the base
                        // confirmation.
                        return "The complete baseline has not been collected yet, are you sure you want to end it?";                   
                    default:
                        return base.NextConfirmationMessage;
                }
            }
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here, and only on the managed-dispose path.
            // The base class then releases its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

    }
}
