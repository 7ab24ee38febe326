/*
 * Builds every page of the flow ampoule wizard in the constructor, each as a hidden, docked
 * WizardPage added to the form, with bound controls keyed by wizSettings paths. ShowPage routes
 * the ids of the steps that run by themselves to ShowStep. ShowStep swaps the signal control on
 * the single shared stepPage, rebuilds a read-only running profile grid and shows that page. The
 * half-second timer is stopped by every ShowPage, restarted by ShowStep, and writes the time field
 * only on the running-profile step. The client cache comes from the wizard; its ProfileChanged
 * event refreshes the wizard buttons on the profile page and is unhooked in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule
{
	/// <summary>
	/// The form of the <see cref="FlowAmpouleWizard"/>: a page for each of its own steps (the
	/// reference experiment, the relative humidity profile, the baselines, the stability
	/// conditions, placing and inserting the sample, setting the initial humidity, the stability
	/// waits, the running profile and the intermediate baselines, the removal of the sample and the
	/// last page). The calorimeter and flow controller selection, the experiment information, the
	/// about-to-start page, the initial and final baselines and the reduction are the base form's.
	/// </summary>
	public class FlowAmpouleWizardForm : CalorimetricExperimentWizardForm
	{
		/// <summary>
		/// Set only when a wizard is given. With the parameterless constructor it stays null, and
		/// ShowPage, UpdateReference and the timer all dereference it.
		/// </summary>
		private readonly FlowAmpouleWizardClientCache clientCache;
		private readonly FlowAmpouleWizard wizard;
		/// <summary>
		/// Ticks every 500 ms. Every ShowPage call stops it, and only ShowStep starts it again.
		/// </summary>
		private readonly Timer timer = new Timer();
		private Label referenceLabel;
		private GridControl profileGrid;
		private GridControl runningProfileGrid;
		/// <summary>
		/// Replaced on each visit to the profile page; Dispose disposes the one held last.
		/// </summary>
		private FlowProfileMatrix profileMatrix;
		/// <summary>
		/// Rebuilt by every ShowStep call so that the grid shows the cache's current profile.
		/// </summary>
		private FlowProfileMatrix runningProfileMatrix;
		/// <summary>
		/// One edit shared by all steps: the wait and baseline controls receive it, and timer_Tick
		/// writes it on the running-profile step.
		/// </summary>
		private FormattedEdit timeEdit;
		private WizardPage stepPage;
		private Label stepTitle;
		/// <summary>
		/// The signal control currently on stepPage; ShowStep disposes it when the next step
		/// replaces it.
		/// </summary>
		private Control stepControl;

		public FlowAmpouleWizardForm(FlowAmpouleWizard wizard) : base(wizard)
		{
			this.wizard = wizard;
			if (wizard != null)
			{
				// The cast throws InvalidCastException unless the manager returns a
				// FlowAmpouleWizardClientCache for this wizard.
				clientCache = (FlowAmpouleWizardClientCache)ExperimentControllerClientManager.GetClientCache(wizard);
				clientCache.ProfileChanged += clientCache_ProfileChanged;
			}

			SuspendLayout();
			AddPage(FlowAmpouleWizard.PAGE_WELCOME, "Welcome to the flow control calorimeter experiment wizard",
				"This wizard runs an ampoule experiment in which the relative humidity of the flow follows a profile.");

			WizardPage page = AddPage(FlowAmpouleWizard.PAGE_DEFINE_REFERENCE_EXPERIMENT, "Reference experiment",
				"A results file of an earlier flow experiment can be used as reference: its executed profile is run again.");
			referenceLabel = AddText(page, "", 80);
			Button browseButton = AddButton(page, "Browse...", 110);
			// Anonymous handlers capture the form; the clear button first clears the wizard's
			// reference data and then refreshes the label.
			browseButton.Click += delegate { BrowseReference(); };
			Button clearButton = AddButton(page, "No reference", 140);
			clearButton.Click += delegate { wizard.ClearReferenceExperimentData(); UpdateReference(); };

			page = AddPage(FlowAmpouleWizard.PAGE_DEFINE_TEMP_PROFILE, "Define the relative humidity profile", null);
			profileGrid = AddGrid(page);

			page = AddPage(FlowAmpouleWizard.PAGE_DECIDE_ON_BASELINES, "Decide about baselines", null);
			// The three baseline selectors are 120 px high and stacked 130 px apart, at y = 40,
			// 170 and 300.
			AddBaselineSelect(page, "wizSettings.initialBaseline", 40);
			AddBaselineSelect(page, "wizSettings.intermediateBaseline", 170);
			AddBaselineSelect(page, "wizSettings.finalBaseline", 300);

			page = AddPage(FlowAmpouleWizard.PAGE_DEFINE_SIGNAL_CONDITIONS, "Define the signal stability conditions", null);
			// Each block has its checkbox at top and the stability control 24 px lower, 140 px
			// high. The first block ends at 40 + 24 + 140 = 204, before the second block at 230.
			AddStability(page, "wizSettings.wantInitialStability", "wizSettings.initialStability",
				"Signal stability conditions at the initial relative humidity:", 40);
			AddStability(page, "wizSettings.wantIntermediateStability", "wizSettings.intermediateStability",
				"Signal stability conditions at each relative humidity:", 230);

			AddPage(FlowAmpouleWizard.PAGE_PLACE_SAMPLE, "Place the sample",
				"Prepare the sample ampoule(s) for insertion. Press Next to continue.");
			AddPage(FlowAmpouleWizard.PAGE_INSERT_SAMPLE, "Insert sample",
				"Please lower sample ampoule(s) into measuring position according to standard procedure. When all samples are inserted press Next to continue the experiment.");
			AddPage(CalorimetricExperimentWizard.PAGE_REMOVE_SAMPLE, "Remove sample",
				"Please remove sample ampoule(s) from the calorimeters and insert the lifters. When all samples are removed press Next to continue the experiment.");

			// The steps that run by themselves share one page: a title, a time and the signals.
			stepPage = new WizardPage();
			// No Id is set here; ShowStep gives the page the current page id every time it shows
			// it.
			stepPage.Name = "stepPage";
			stepPage.Dock = DockStyle.Fill;
			stepPage.Visible = false;
			stepTitle = AddText(stepPage, "", 10);
			stepTitle.Font = new Font(Font, FontStyle.Bold);
			timeEdit = new FormattedEdit();
			// Unlike the hour-minute-second edits elsewhere, this format also shows days.
			timeEdit.Format = "#d #h #m #s";
			timeEdit.ParsePrefix = false;
			timeEdit.ReadOnly = true;
			timeEdit.Location = new Point(10, 40);
			timeEdit.Size = new Size(100, 20);
			stepPage.Controls.Add(timeEdit);
			runningProfileGrid = new GridControl();
			// Placed at x = 420, right of the signal control, which ShowStep puts at x = 10 with a
			// width of 400.
			runningProfileGrid.Location = new Point(420, 70);
			runningProfileGrid.Size = new Size(300, 300);
			stepPage.Controls.Add(runningProfileGrid);
			Controls.Add(stepPage);

			page = AddPage(CalorimetricExperimentWizard.PAGE_DONE, LabAssistantResources.GetDefaultString("done"),
				"Press \"Finish\" to create the results file for this experiment.");
			SubscriberCheckbox doNotOpen = new SubscriberCheckbox();
			doNotOpen.DataSetKey = "wizSettings.doNotOpenResults";
			doNotOpen.ValueTransfer = ValueTransfer.OnStateChange;
			doNotOpen.Text = "Do not open created results files";
			doNotOpen.Location = new Point(10, 100);
			doNotOpen.Size = new Size(300, 20);
			page.Controls.Add(doNotOpen);
			ResumeLayout(false);

			timer.Interval = 500;
			timer.Tick += new EventHandler(timer_Tick);
		}

		/// <summary>
		/// Passes a null wizard. The pages are still built, but there is no client cache and no
		/// event hook, and the baseline and stability controls get no conditions provider.
		/// </summary>
		public FlowAmpouleWizardForm() : this(null)
		{
		}

		#region Page building

		/// <summary>
		/// Each page gets its id, the name "page" plus the id, and a bold title at y = 10. When the
		/// text is null, the text line at y = 40 is left out.
		/// </summary>
		private WizardPage AddPage(int id, string title, string text)
		{
			WizardPage page = new WizardPage();
			page.Id = id;
			page.Name = "page" + id;
			page.Dock = DockStyle.Fill;
			page.Visible = false;
			Label titleLabel = AddText(page, title, 10);
			titleLabel.Font = new Font(Font, FontStyle.Bold);
			if (text != null)
				AddText(page, text, 40);
			Controls.Add(page);
			return page;
		}

		private static Label AddText(Control page, string text, int top)
		{
			Label label = new Label();
			label.Text = text;
			label.Location = new Point(10, top);
			label.Size = new Size(600, 30);
			page.Controls.Add(label);
			return label;
		}

		private static Button AddButton(Control page, string text, int top)
		{
			Button button = new Button();
			button.Text = text;
			button.Location = new Point(10, top);
			button.Size = new Size(100, 23);
			page.Controls.Add(button);
			return button;
		}

		private static GridControl AddGrid(Control page)
		{
			GridControl grid = new GridControl();
			grid.Location = new Point(10, 40);
			grid.Size = new Size(500, 300);
			page.Controls.Add(grid);
			return grid;
		}

		private void AddBaselineSelect(Control page, string key, int top)
		{
			BaselineSelectControl control = new BaselineSelectControl();
			control.DataSetKey = key;
			control.Location = new Point(10, top);
			control.Size = new Size(430, 120);
			// The signal conditions provider is only attached when a wizard exists.
			if (wizard != null)
				control.SignalConditionsProvider = wizard.CommonDeviceSignalConditionsProvider;
			page.Controls.Add(control);
		}

		private void AddStability(Control page, string wantKey, string key, string title, int top)
		{
			SubscriberCheckbox want = new SubscriberCheckbox();
			want.DataSetKey = wantKey;
			want.ValueTransfer = ValueTransfer.OnStateChange;
			want.Text = "Wait for signal stability";
			want.Location = new Point(10, top);
			want.Size = new Size(300, 20);
			page.Controls.Add(want);
			SignalStabilityControl control = new SignalStabilityControl();
			control.DataSetKey = key;
			control.Title = title;
			control.Location = new Point(10, top + 24);
			control.Size = new Size(430, 140);
			if (wizard != null)
				control.SignalConditionsProvider = wizard.CommonDeviceSignalConditionsProvider;
			page.Controls.Add(control);
		}

		#endregion

		#region Pages

		protected override Control CreateAboutToStartPage()
		{
			string info = "You have entered all the necessary information to start the experiment. If you have " +
				"already inserted the sample ampoule into the calorimeter, indicate that in the checkbox below.";
			// The as cast passes null to AboutToStartPage when the "sampleLowered" value is not a
			// BooleanValue.
			return new AboutToStartPage(info, WizardSettings.getValue("sampleLowered") as BooleanValue);
		}

		public override void ShowPage(int pageId, WizardDirection direction)
		{
			// Stopping first keeps ticks from a previous step from running against the new page.
			timer.Stop();
			switch (pageId)
			{
				case FlowAmpouleWizard.PAGE_DEFINE_REFERENCE_EXPERIMENT:
					UpdateReference();
					base.ShowPage(pageId, direction);
					break;
				case FlowAmpouleWizard.PAGE_DEFINE_TEMP_PROFILE:
					// A new matrix is built from the cache's profile on each visit. It is
					// read-only while a reference experiment is used.
					profileMatrix = new FlowProfileMatrix(clientCache.Profile);
					profileMatrix.ReadOnly = clientCache.UsingReferenceExperiment;
					profileGrid.setMatrix(profileMatrix);
					base.ShowPage(pageId, direction);
					break;
				// The automatic steps never call base.ShowPage with their own id; ShowStep shows
				// the shared stepPage instead.
				case FlowAmpouleWizard.PAGE_SETTING_INITIAL:
					ShowStep("Setting the initial relative humidity",
						new ShowSignalsControl(clientCache, clientCache.StabilityShowSignalsState));
					break;
				case FlowAmpouleWizard.PAGE_INITIALTEMP_STABILITY_WAIT:
					ShowStep("Waiting for signal stability at the initial relative humidity",
						new WaitForStabilityControl(wizard.SignalConditionsData, wizard.CommonDeviceSignalConditionsProvider, clientCache, timeEdit, clientCache.StabilityShowSignalsState));
					break;
				case FlowAmpouleWizard.PAGE_RUNNING_PROFILE:
					ShowStep("Running the relative humidity profile",
						new ShowSignalsControl(clientCache, clientCache.MainShowSignalsState));
					break;
				case FlowAmpouleWizard.PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
					ShowStep("Waiting for signal stability",
						new WaitForStabilityControl(wizard.SignalConditionsData, wizard.CommonDeviceSignalConditionsProvider, clientCache, timeEdit, clientCache.StabilityShowSignalsState));
					break;
				case FlowAmpouleWizard.PAGE_INTERMEDIATE_BASELINE:
					ShowStep(LabAssistantResources.GetDefaultString("baseline"),
						new FlowObtainingBaselineControl(wizard.BaselineDataProvider, clientCache, timeEdit,
							(FloatValue)WizardSettings.getValue("intermediateBaseline.baselineDuration"), clientCache.BaselineShowSignalsState));
					break;
				default:
					base.ShowPage(pageId, direction);
					break;
			}
		}

		/// <summary>
		/// Shows a step that runs by itself on the shared step page, with its signal control and
		/// the profile as it runs.
		/// </summary>
		private void ShowStep(string title, Control signalControl)
		{
			stepTitle.Text = title;
			// Disposing the previous control also removes it from stepPage's Controls, so only one
			// signal control is ever on the page.
			if (stepControl != null)
				stepControl.Dispose();
			stepControl = signalControl;
			signalControl.Location = new Point(10, 70);
			signalControl.Size = new Size(400, 380);
			// The control is anchored top, bottom and left, so it grows with the page height but
			// keeps its 400 px width.
			signalControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			stepPage.Controls.Add(signalControl);

			runningProfileMatrix = new FlowProfileMatrix(clientCache.Profile);
			runningProfileMatrix.ReadOnly = true;
			// The matrix shares the cache's iterator state and is read-only, unlike the editable
			// profile page matrix.
			runningProfileMatrix.IteratorState = clientCache.IteratorState;
			runningProfileGrid.setMatrix(runningProfileMatrix);

			// The shared page takes CurrentPage as its id and is then shown through the base
			// overload that takes a page.
			stepPage.Id = CurrentPage;
			ShowPage(stepPage, false);
			timer.Start();
		}

		private void UpdateReference()
		{
			// The file name appears only when a reference is in use and its file is known;
			// otherwise the no-reference text is shown.
			referenceLabel.Text = clientCache.UsingReferenceExperiment && clientCache.ReferenceExperimentFile != null
				? "Reference experiment: " + clientCache.ReferenceExperimentFile.Name
				: "No reference experiment is used.";
		}

		/// <summary>
		/// Takes the executed profile, the settings and the relative humidity table of a results
		/// file as the reference; a file without an executed profile is not used.
		/// </summary>
		private void BrowseReference()
		{
			ResultsDocument refDocument = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this,
				new Type[] { typeof(ResultsDocument) }, "ResultsBrowser") as ResultsDocument;
			// A cancelled browse, or a document that is not a ResultsDocument, returns without
			// touching the wizard or the label.
			if (refDocument == null)
				return;
			DataSet refData = refDocument.RootData;
			// The read lock covers all reads of the reference data. The early return inside the
			// using block releases it and skips UpdateReference.
			using (AcquiredLock iLock = refData.Lock(LockType.READ))
			{
				// A results file without an executed profile is ignored silently, with no message.
				if (!refData.exists("dataSeries.executedProfile"))
					return;
				try
				{
					DocumentRootReference rootReference = DocumentRootReference.GetRootReference(refDocument, true);
					FlowProfile refProfile = new FlowProfile(refData.getValue("dataSeries.executedProfile"));
					DataSet exSettings = refData.getDataSet("controllerData.settings");
					// The table key comes from the file's own settings: if "rhTableKey" held
					// "rh1", the table read would be "dataSeries.rh1".
					TableValue refRHTable = (TableValue)refData.getValue("dataSeries." + exSettings.getString("rhTableKey"));
					wizard.SetReferenceExperimentData(new DocumentRootValue(rootReference), refProfile, exSettings, refRHTable);
				}
				catch (DataSetException)
				{
					MessageBox.Show(this, "The reference experiment could not be read.", LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			// Runs after the lock is released, both after a successful load and after the warning.
			UpdateReference();
		}

		/// <summary>A profile edit can change whether the profile page may be left.</summary>
		private void clientCache_ProfileChanged(object sender, EventArgs e)
		{
			// Profile edits matter only while the profile page is current, because the buttons
			// reflect that page.
			if (CurrentPage == FlowAmpouleWizard.PAGE_DEFINE_TEMP_PROFILE)
				UpdateWizardButtons();
		}

		/// <summary>Shows the time left of the humidity hold while the profile runs.</summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			// Other steps show time through their own controls, so the tick does nothing unless
			// the running profile step is current.
			if (CurrentPage != FlowAmpouleWizard.PAGE_RUNNING_PROFILE)
				return;
			DoubleEx timeLeft = wizard.GetIsothermalTimeLeft();
			// An invalid time left blanks the field instead of showing a stale value.
			if (timeLeft.Valid)
				timeEdit.Value = timeLeft.Value;
			else
				timeEdit.Undefined = true;
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				timer.Dispose();
				if (clientCache != null)
					clientCache.ProfileChanged -= clientCache_ProfileChanged;
				if (profileMatrix != null)
					profileMatrix.Dispose();
				if (runningProfileMatrix != null)
					runningProfileMatrix.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
