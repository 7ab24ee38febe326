/*
 * Builds all pages of the performance wizard in the constructor. The steps that run by themselves
 * get a ShowSignalsControl registered by page id, and its Tag records whether it follows the
 * stability or the main signals state. ShowPage re-initialises the registered signals control,
 * fills in the unbalanced calorimeters on the balance page and starts the timer only for the
 * initial pause page before handing over to the base form. The timer shows the remaining pause,
 * clamped at zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance
{
	/// <summary>
	/// The form of the <see cref="PerformanceWizard"/>: a page for each of its steps. The steps
	/// that the wizard runs by itself (pauses, stability waits, the gain and time constant checks,
	/// the baseline) show the calorimeter signals, and the initial pause its time left; the
	/// calorimeter selection and the reduction are the base form's pages.
	/// </summary>
	public class PerformanceWizardForm : CalorimetricExperimentWizardForm
	{
		private readonly PerformanceWizardClientCache clientCache;
		private readonly PerformanceWizard wizard;
		private readonly Timer timer = new Timer();
		private FormattedEdit pauseTimeLeft;
		private Label indicateBalancedLabel;
		/// <summary>
		/// Keyed by page id. It is filled only when a client cache exists, so with no wizard it
		/// stays empty.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<int, ShowSignalsControl> signalsOfPages =
			new System.Collections.Generic.Dictionary<int, ShowSignalsControl>();

		public PerformanceWizardForm(PerformanceWizard wizard) : base(wizard)
		{
			this.wizard = wizard;
			if (wizard != null)
				clientCache = (PerformanceWizardClientCache)ExperimentControllerClientManager.GetClientCache(wizard);

			SuspendLayout();
			WizardPage page = AddPage(PerformanceWizard.PAGE_WELCOME, "Welcome to the general performance wizard",
				"This wizard checks the performance of calorimeters: their stability, gain and time constants, and a baseline of 24 hours.");
			page = AddPage(PerformanceWizard.PAGE_INDICATE_BALANCED, "Balance the calorimeters", null);
			indicateBalancedLabel = AddText(page, "", 60);
			page = AddPage(PerformanceWizard.PAGE_DECIDE_START_CONDITION, "Decide on the start",
				"Enter a pause before the test starts, or leave the field empty to start at once.");
			// AddText returns the label, and narrowing it to 120 px keeps it from covering the
			// edit at x = 140.
			AddText(page, "Initial pause:", 100).Width = 120;
			SubscriberEdit pauseEdit = new SubscriberEdit();
			pauseEdit.DataSetKey = "wizSettings.durationInitialPause";
			pauseEdit.Format = "##h##m##s";
			pauseEdit.ParsePrefix = false;
			// Parses relative times, so an entry is read as a duration; the edit writes to
			// "wizSettings.durationInitialPause".
			pauseEdit.ParseRelativeTime = true;
			pauseEdit.ValueTransfer = ValueTransfer.Set;
			pauseEdit.Location = new Point(140, 96);
			pauseEdit.Size = new Size(90, 20);
			page.Controls.Add(pauseEdit);

			page = AddPage(PerformanceWizard.PAGE_INITIAL_PAUSE, "Initial pause", null);
			AddText(page, LabAssistantResources.GetDefaultString("timeLeft"), 40).Width = 120;
			pauseTimeLeft = new FormattedEdit();
			pauseTimeLeft.Format = "##h##m##s";
			pauseTimeLeft.ReadOnly = true;
			pauseTimeLeft.Location = new Point(140, 36);
			pauseTimeLeft.Size = new Size(90, 20);
			page.Controls.Add(pauseTimeLeft);
			// True selects the stability signals state and false the main one.
			AddSignals(page, true);

			AddSignals(AddPage(PerformanceWizard.PAGE_WAITING_FOR_INITIAL_STABILITY, "Waiting for initial stability", null), true);
			AddSignals(AddPage(PerformanceWizard.PAGE_PERFORMING_GAIN_CALIBRATION, "Performing gain calibration", null), false);
			AddSignals(AddPage(PerformanceWizard.PAGE_PAUSING_BEFORE_GAIN_CHECK, "Pausing before the gain check", null), false);
			AddSignals(AddPage(PerformanceWizard.PAGE_CHECKING_GAIN, "Checking the gain", null), false);
			AddSignals(AddPage(PerformanceWizard.PAGE_CHECKING_TIMECONSTANT_A, "Checking the time constant of side A", null), false);
			AddSignals(AddPage(PerformanceWizard.PAGE_PULSE_B, "Pulse on side B", null), false);
			AddSignals(AddPage(PerformanceWizard.PAGE_CHECKING_TIMECONSTANT_B, "Checking the time constant of side B", null), false);
			AddSignals(AddPage(PerformanceWizard.PAGE_WAITING_FOR_BASELINE_STABILITY, "Waiting for baseline stability", null), true);
			AddSignals(AddPage(PerformanceWizard.PAGE_COLLECTING_BASELINE, "Collecting the baseline", null), false);
			AddPage(PerformanceWizard.PAGE_FAILED, "The performance test failed",
				"A calorimeter did not pass a step of the test. Press Finish to create the results file of what was measured.");

			page = AddPage(CalorimetricExperimentWizard.PAGE_DONE, LabAssistantResources.GetDefaultString("done"),
				"Press \"Finish\" to create the results file for this experiment.");
			SubscriberCheckbox doNotOpen = new SubscriberCheckbox();
			doNotOpen.DataSetKey = "wizSettings.doNotOpenResults";
			doNotOpen.Text = "Do not open created results files";
			doNotOpen.Location = new Point(10, 100);
			doNotOpen.Size = new Size(300, 20);
			page.Controls.Add(doNotOpen);
			ResumeLayout(false);

			timer.Interval = 500;
			timer.Tick += new EventHandler(timer_Tick);
		}

		public PerformanceWizardForm() : this(null)
		{
		}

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
			label.Size = new Size(600, 40);
			page.Controls.Add(label);
			return label;
		}

		private void AddSignals(WizardPage page, bool stability)
		{
			// Without a cache no signal control is made, and the page keeps only its title and
			// text.
			if (clientCache == null)
				return;
			ShowSignalsControl signals = new ShowSignalsControl(clientCache,
				stability ? clientCache.StabilityShowSignalsState : clientCache.MainShowSignalsState);
			signals.Location = new Point(10, 70);
			// Sized from the page's current size, 20 px narrower and 80 px shorter, and anchored
			// on all sides so it follows later resizing.
			signals.Size = new Size(page.Width - 20, page.Height - 80);
			signals.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			// The Tag keeps the bool so that ShowPage re-initialises the control with the same
			// kind of state.
			signals.Tag = stability;
			// The indexer overwrites, so a second call for the same page id would replace the
			// registered control.
			signalsOfPages[page.Id] = signals;
			page.Controls.Add(signals);
		}

		public override void ShowPage(int pageId, WizardDirection direction)
		{
			timer.Stop();
			// The signals are taken when the page is shown, as the other wizards' forms do: the
			// experiment's signal tables are those of the server once it has been transferred.
			ShowSignalsControl signals;
			if (signalsOfPages.TryGetValue(pageId, out signals))
				signals.Init(clientCache, (bool)signals.Tag ? clientCache.StabilityShowSignalsState : clientCache.MainShowSignalsState);
			if (pageId == PerformanceWizard.PAGE_INDICATE_BALANCED)
			{
				string text = "Balance the calorimeters that are marked as unbalanced before the test starts:";
				// Calorimeter numbers are listed from 1: if calorimeters 0 and 2 are unbalanced,
				// the text ends in ": 1 3". If none are, it ends at the colon.
				for (int i = 0; i < clientCache.NumCalorimeters; i++)
				{
					if (wizard.GetIsDefaultUnbalanced(i))
						text += " " + (i + 1);
				}
				indicateBalancedLabel.Text = text;
			}
			else if (pageId == PerformanceWizard.PAGE_INITIAL_PAUSE)
			{
				// Only this page restarts the timer, so timer_Tick runs only while the initial
				// pause is shown and can skip any page check.
				timer.Start();
			}
			base.ShowPage(pageId, direction);
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			DoubleEx timeLeft = wizard.GetRemainingInitialPause();
			if (timeLeft.Valid)
				pauseTimeLeft.Value = Math.Max(timeLeft.Value, 0);
			else
				pauseTimeLeft.Undefined = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
