using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.RemoteExec;
using GaltaVan.Threading;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.ExcelComp;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.Excel;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Plots;
using GaltaVan.LabAssistant.PluginsUtil;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments.Client.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    /// <summary>
    /// Use this class to get notices of and to view the state of
    /// a server side ExperimentWizard interface.
    /// </summary>
    public class ExperimentWizardClientCache : ExperimentControllerClientCache
    {
        /// <summary>
        /// Cast from the base Controller in InitAll; null until InitAll has run, so handlers and
        /// the Wizard property depend on that order.
        /// </summary>
        private ExperimentWizard experimentWizard;
        private int currentPage;
        private DataSet wizardSettings;
        private ShowSignalsState currentShowSignalsState;

        /// <summary>
        /// Constructor used by proxy
        /// </summary>
        /// <param name="expWizard"></param>
        public ExperimentWizardClientCache(ExperimentWizard expWizard)
            : base(expWizard)
        {
        }

        protected override void InitAll()
        {
            base.InitAll();
            // Must come after base.InitAll so that Controller is set; page and settings are copied
            // before subscribing, so the events only update a snapshot that already exists.
            experimentWizard = (ExperimentWizard)Controller;
            currentPage = experimentWizard.CurrentPage;
            wizardSettings = experimentWizard.WizardSettings;
            // Handlers are added with EventInvoker, so the cached fields and the events raised
            // here change on whatever that invoker dispatches to, not on the server's calling
            // thread.
            experimentWizard.CurrPageChanged.Add(
                new EventHandler<WizardPageChangeEventArgs>(experimentWizard_CurrentPageChanged), EventInvoker);
            experimentWizard.WizardStateChanged.Add(
                new EventHandler(experimentWizard_WizardStateChanged), EventInvoker);
        }

        protected override void CleanupAll()
        {
            // Removal passes fresh delegates to the same methods, which relies on delegate
            // equality by target and method. Unsubscribing before base.CleanupAll keeps the
            // handlers from running while the base tears down.
            experimentWizard.CurrPageChanged.Remove(
                new EventHandler<WizardPageChangeEventArgs>(experimentWizard_CurrentPageChanged));
            experimentWizard.WizardStateChanged.Remove(
                new EventHandler(experimentWizard_WizardStateChanged));
            base.CleanupAll();
        }

        /// <summary>
        /// Provides direct access to the Experiment Wizard if needed and available
        /// </summary>
        public ExperimentWizard Wizard
        {
            get { return this.experimentWizard; }
        }

        /// <summary>
        /// Event that is raised when the "current page" has changed
        /// </summary>
        public event EventHandler<WizardPageChangeEventArgs> CurrentPageChanged;

        /// <summary>
        /// CurrentPageChanged event raised the server ExperimentWizard object.
        /// This also includes when aborting/starting an experiment run resets to the first page
        /// and so forth.
        /// </summary>
        /// <param name="sender">Server ExperimentWizard itself</param>
        /// <param name="e">Standard arguments for set/reset</param>
        private void experimentWizard_CurrentPageChanged(Object sender, WizardPageChangeEventArgs e)
        {
            // A page change of the controller that the experiment was transferred from (held
            // during the transfer and replayed after it) is not the experiment's page any more.
            if (sender != experimentWizard)
                return;
            // The page is cached before the event is raised, so subscribers reading CurrentPage
            // see the new value.
            this.currentPage = e.NewPage;
            // Refreshed on every page change because the server may allow or forbid device group
            // changes per page.
            AllowChangeDeviceInterfaceGroups = Controller.AllowChangeDeviceInterfaceGroups;
            OnCurrentPageChanged(e);
        }

        /// <summary>
        /// Raises the CurrentPageChanged event
        /// </summary>
        /// <param name="e">Standard arguments for CurrentPageChanged</param>
        protected virtual void OnCurrentPageChanged(WizardPageChangeEventArgs e)
        {
            if (CurrentPageChanged != null)
            {
                CurrentPageChanged(this, e);
            }
        }

        /// <summary>
        /// Event that is raised when the change in "current page" has been more
        /// or less complete; that is after the intermediate stuff has generally been reset.
        /// </summary>
        public event EventHandler WizardStateChanged;

        private void experimentWizard_WizardStateChanged(Object sender, EventArgs e)
        {
            // Refreshed again here because the state change fires after the page change has
            // settled, when the server's value may differ from the one read at the page change.
            AllowChangeDeviceInterfaceGroups = Controller.AllowChangeDeviceInterfaceGroups;
            OnWizardStateChanged(e);
        }

        protected virtual void OnWizardStateChanged(EventArgs e)
        {
            if (WizardStateChanged != null)
            {
                WizardStateChanged(this, e);
            }
        }

        public int CurrentPage
        {
            get { return this.currentPage; }
        }

        public virtual string CurrentPageTitle
        {
            // The base returns an empty title; subclasses that know their pages supply a real one.
            get { return ""; }
        }

        /// <summary>
        /// Kept only on the client and never sent to the server. Setting the same value raises no
        /// event.
        /// </summary>
        public ShowSignalsState CurrentShowSignalsState
        {
            get { return this.currentShowSignalsState; }
            set
            {
                if (this.currentShowSignalsState != value)
                {
                    this.currentShowSignalsState = value;
                    OnShowSignalsStateChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler ShowSignalsStateChanged;

        protected virtual void OnShowSignalsStateChanged(EventArgs e)
        {
            if (ShowSignalsStateChanged != null)
            {
                ShowSignalsStateChanged(this, e);
            }
        }

        /// <summary>
        /// The DataSet reference is taken once in InitAll and never refreshed by either event.
        /// </summary>
        public DataSet WizardSettings
        {
            get { return this.wizardSettings; }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
