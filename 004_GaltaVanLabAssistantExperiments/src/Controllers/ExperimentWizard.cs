/*
 * Runs an experiment controller as a page-by-page wizard. Forward moves go through stepToPage,
 * which asks the subclass for GetNextPage and keeps stepping past pages that ShouldSkipPage and
 * CanSkipPage allow to be skipped. Previous walks back through the previousPages stack and passes
 * over pages listed in skipPages. SetCurrentPage is the one place where a page is left and another
 * reached: under SyncRoot it stops the timer, updates shownPages, calls the OnLeavingPage and
 * OnPageReached hooks and maintains the stack. Subclasses supply page order and finishing through
 * the abstract members, and listeners follow moves through CurrPageChanged and WizardStateChanged.
 */
using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// This class is used by ExperimentController classes that are controlled
	/// in a wizard-like fashion.
	/// </summary>
	public abstract class ExperimentWizard : ExperimentController
	{
		public const int PAGE_HUGEHISTORY_REDUCTION = 1;
		public const int PAGE_PERFORM_HUGEHISTORY_REDUCTION = 2;
		public const int PAGE_ABOUT_TO_START = 3;
		/// <summary>
		/// Page ids shared with subclasses; OnPageReached, OnLeavingPage and ShouldSkipPage give
		/// these ids fixed behaviour.
		/// </summary>
		public const int PAGE_ADDITIONAL_DEVICE = 0;
		protected const int PAGE_LAST = PAGE_ABOUT_TO_START;

		/// <summary>
		/// Set when the additional-device page is reached and cleared when it is left backwards;
		/// while set during initialisation, AllowChangeDeviceInterfaceGroups returns false.
		/// </summary>
		private bool m_additionalDevicesSelected = false;
		private bool reductionFinished = false;

		public abstract bool IsFirstPage { get; }

		public abstract bool IsLastPage { get; }

		public abstract void Finish();

		protected abstract int GetNextPage();

		protected abstract bool AllowPrevious { get; }

		protected abstract int FirstPage { get; }

		protected abstract bool CanFinish { get; }

		public EventHandlerCollection WizardStateChanged {
			get { return wizardStateChanged.Collection; }
		}


		public EventHandlerCollection<WizardPageChangeEventArgs> CurrPageChanged {
			get { return currPageChanged.Collection; }
		}

		/// <summary>
		/// -1 means no page is shown yet: SetCurrentPage then skips the leave bookkeeping, and
		/// stepToPage's loop also uses -1 as its "stop stepping" marker.
		/// </summary>
		private int currPage = -1;
		/**
		 * If we went Back at some moment, we will set this to the page we are coming from.
		 * We must not go left of leftMostPage in standard mode!
		 */
		private int leftMostPage = -1;

		/// <summary>
		/// Pages that must be shown: they override skipAllPages and skipPages in ShouldSkipPage,
		/// and are added whenever a skip could not be carried out or a WizardException escaped
		/// while entering a page.
		/// </summary>
		private IntVector dontSkipPages = new IntVector();

		private Dictionary<int, WizardPageInfo> shownPages =
			new Dictionary<int, WizardPageInfo>();

		/// <summary>
		/// History stack: its last entry is the page Previous returns to. Forward moves push the
		/// old page (this can be -1 on the very first step) and backward moves pop.
		/// </summary>
		private IntVector previousPages = new IntVector();

		private EventDispatcher wizardStateChanged = new EventDispatcher();
		private EventDispatcher<WizardPageChangeEventArgs> currPageChanged = new EventDispatcher<WizardPageChangeEventArgs>();

		protected ExperimentWizard() : base() {
		}

		#region Experiment implementation

		/// <summary>
		/// Whether all wizard pages are completely skipped (except
		/// "choose device group interfaces")
		/// </summary>
		/// <param name="skipAllPages"></param>
		internal void SetSkipAllPages(bool skipAllPages) {
			this.skipAllPages = skipAllPages;
		}

		/// <summary>
		/// The subclass's initWizard runs after base setup and before the first page, so FirstPage
		/// may rely on it; stepping is marked controller-initiated.
		/// </summary>
		protected internal override void InitNew(DataSet defaultData, DeviceInterface[]
		                                                               startupInterfaces, bool isCustomizing) {
			base.InitNew(defaultData, startupInterfaces, isCustomizing);
			initWizard();
			stepToPage(FirstPage, true);
		}

		/// <summary>
		/// No page is entered here; ResumeWizard does that later.
		/// </summary>
		protected internal override void InitResumed(DataSet
		                                             	experimentStateData, Experiment.TransferData transferData) {
			base.InitResumed(experimentStateData, transferData);
			initWizard();
		}


		/// <summary>
		/// Adds empty "skipPages" and "settings" entries when they are missing so the getters below
		/// find them. A DataSetException stops the setup silently and leaves the fields unset.
		/// </summary>
		protected sealed override void initControllerData(DataSet
		                                                  	controllerData) {
			base.initControllerData(controllerData);

			try {
				if (!controllerData.exists("skipPages")) {
					controllerData.addValue(new IntegerVectorValue(),
					                        "skipPages");
				}
				skipPages = controllerData.getIntegerVector("skipPages");


				if (!controllerData.exists("settings")) {
					controllerData.addDataSet(null, "settings");
				}
				wizardSettings = controllerData.getDataSet("settings");
				HugeReducer.InitControllerData(controllerData);
			}
			catch (DataSetException) {
			}
		}

		/// <summary>
		/// Standard mode cannot go back beyond leftMostPage, so after a resume the user cannot step
		/// back before FirstPage.
		/// </summary>
		internal sealed override void ResumeWizard() {
			leftMostPage = FirstPage;

			stepToPage(leftMostPage, true);
		}
		#endregion Experiment implementation

		/// <summary>
		/// Returns whether the page was reached before; SetCurrentPage negates it into the
		/// firstTime flag. Example: on a second visit HitCount goes from 1 to 2, LastLeft is kept,
		/// and the method returns true, so firstTime is false.
		/// </summary>
		private bool UpdatePageReachedInfo(int page) {
			AbsTime now = AbsTime.Now;
			WizardPageInfo prevInfo;
			WizardPageInfo newInfo;

			if (shownPages.TryGetValue(page, out prevInfo)) {
				newInfo = new WizardPageInfo(now, prevInfo.LastLeft, prevInfo.HitCount + 1, true);
			}
			else {
				newInfo = new WizardPageInfo(now, null, 1, true);
			}
			shownPages[page] = newInfo;
			return prevInfo != null;
		}

		/// <summary>
		/// Keeps LastReached and HitCount, stamps LastLeft and marks the page inactive; a page with
		/// no entry throws.
		/// </summary>
		private void UpdatePageLeftInfo(int page) {
			AbsTime now = AbsTime.Now;
			WizardPageInfo prevInfo;
			WizardPageInfo newInfo;
			if (shownPages.TryGetValue(page, out prevInfo)) {
				newInfo = new WizardPageInfo(prevInfo.LastReached, now, prevInfo.HitCount, false);
			}
			else {
				throw new InvalidOperationException("Cannot leave a page before it has been reached.");
			}

			shownPages[page] = newInfo;
		}

		private DataSet wizardSettings;

		public DataSet WizardSettings
		{
			get
			{
				DemandView();
				return wizardSettings;
			}
		}

		private IntegerVectorValue skipPages;
		private bool skipAllPages;

		/// <summary>
		/// True while customizing, or while initialising until the additional-device page has been
		/// reached.
		/// </summary>
		public override bool AllowChangeDeviceInterfaceGroups {
			get {
				using (BeginView()) {
					return IsCustomizing
					       || (this.ExperimentState == ExperimentState.
					                                   	Initialising
					           && !m_additionalDevicesSelected);
				}
			}
		}

		protected virtual void initWizard() {
		}

		protected override bool isShowingSelector(int id) {
			return currPage == id;
		}

		/// <summary>
		/// Outside customizing, reaching either reduction page ends the experiment; the perform
		/// page also starts the reducer, but only on a forward move. After a backward move, the
		/// selector interfaces of the page just reached are removed.
		/// </summary>
		protected virtual void OnPageReached(bool forward, bool
		                                                   	firstTime) {
			switch (CurrentPage) {
				case PAGE_ADDITIONAL_DEVICE:
					m_additionalDevicesSelected = true;
					break;
				case PAGE_HUGEHISTORY_REDUCTION:
					if (!IsCustomizing) {
						EndExperiment(false);
					}
					break;
				case PAGE_PERFORM_HUGEHISTORY_REDUCTION:
					if (!IsCustomizing) {
						if (forward) {
							EndExperiment(false);
							Experiment.StartHugeReducer();
						}
					}
					break;
			}
			if (!forward) {
				removeSelectorInterfaces(CurrentPage);
			}
		}

		/// <summary>
		/// A finished reduction advances the wizard as if the user had pressed Next.
		/// </summary>
		protected override void OnReductionComplete() {
			Next();
		}

		public bool ReductionFinished {
			get {
				return Experiment.ReductionFinished;
			}
		}

		/// <summary>
		/// Only forward leaves add the page's pending device interface group interfaces; a backward
		/// leave of the additional-device page undoes m_additionalDevicesSelected.
		/// </summary>
		protected virtual void OnLeavingPage(bool forward, bool initiatedByController) {
			switch (CurrentPage) {
				case PAGE_ADDITIONAL_DEVICE:
					if (!forward) {
						m_additionalDevicesSelected = false;
					}
					break;
				case PAGE_HUGEHISTORY_REDUCTION:
					break;
				case PAGE_PERFORM_HUGEHISTORY_REDUCTION:
					break;
			}
			if (forward) {
				AddPendingDeviceInterfaceGroupInterfaces(CurrentPage);
			}
		}

		public int GetPreviousPage() {
			using (BeginView()) {
				if (previousPages.Count > 0) {
					return previousPages[previousPages.Count - 1];
				}
				else {
					return -1;
				}
			}
		}

		/// <summary>
		/// Whether the current page is allowed to be skipped.
		/// </summary>
		public virtual bool CanSkipPage {
			get {
				DemandView();
				// By default only the additional-device page can be skipped, and only when there
				// is no run-sequence device group.
				if (CurrentPage == PAGE_ADDITIONAL_DEVICE
				    && !HasRunSequenceDeviceGroup) {
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The additional-device page without a run-sequence group is skipped even if it is in
		/// dontSkipPages; other pages follow skipAllPages or skipPages, with dontSkipPages taking
		/// priority.
		/// </summary>
		protected virtual bool ShouldSkipPage(int page) {
			if (page == PAGE_ADDITIONAL_DEVICE
			    && !HasRunSequenceDeviceGroup) {
				return true;
			}

			return (skipAllPages || skipPages.Contains(page))
			       && !dontSkipPages.Contains(page);
		}

		protected virtual void
			OnCurrentPageChanged(int newPage, bool forward) {
			currPageChanged.Invoke(this,
			                       new WizardPageChangeEventArgs(newPage,
			                                                     forward));
			OnWizardStateChanged();
		}

		protected virtual void OnWizardStateChanged() {
			wizardStateChanged.Invoke(this, EventArgs.Empty);
		}


		/// <summary>
		/// Example: stepping to page 1 where ShouldSkipPage(1) holds and GetNextPage returns 2:
		/// page 1 is entered, recorded in skipPages, and the loop enters 2. If no next page exists
		/// (-1), the wizard stays on 1 and it moves to dontSkipPages so it is not skipped later.
		/// </summary>
		private void stepToPage(int page, bool
		                                  	initiatedByController) {
			int oldCurrPage = currPage;
			int newPage = page;


			try {
				while (newPage != -1) {
					try {
						SetCurrentPage(newPage, true,
						               initiatedByController);
					}
					catch (WizardException) {
						skipPages.Remove(currPage);
						if (!dontSkipPages.Contains(currPage)) {
							dontSkipPages.Add(currPage);
						}
						throw;
					}

					newPage = -1;
					// After a transfer, stepping stops immediately; the finally block still runs.
					if (IsTransferred) {
						return;
					}

					// While customizing, every page is shown.
					if (!IsCustomizing && ShouldSkipPage(currPage)) {
						if (CanSkipPage) {
							newPage = GetNextPage();
						}
						if (newPage != -1) {
							if (!skipPages.Contains(currPage)) {
								skipPages.Add(currPage);
							}
						}
						else {
							skipPages.Remove(currPage);
							if (!dontSkipPages.Contains(currPage)) {
								dontSkipPages.Add(currPage);
							}
						}
					}
				}
			} finally {
				// Raised even when an exception escapes. leftMostPage is reset when the page
				// changed and the history is empty (for example after the first step pushed -1) or
				// leftMostPage is still unset.
				OnCurrentPageChanged(currPage, true);
				if (oldCurrPage != currPage) {
					int previousPage = GetPreviousPage();
					if (previousPage == -1 || leftMostPage == -1) {
						leftMostPage = currPage;
					}
				}
			}
		}


		protected void Next(bool initiatedByController) {
			using (BeginChange()) {
				stepToPage(GetNextPage(), initiatedByController);
			}
		}

		public void Next() {
			Next(false);
		}

		/// <summary>
		/// Walks back one page, then keeps going while the page reached is in skipPages. The change
		/// event fires only if the page actually changed, and with forward false.
		/// </summary>
		public void Previous() {
			using (IDisposable change = BeginChange()) {
				if (PreviousEnabled) {
					int oldCurrPage = currPage;
					int newPage = GetPreviousPage();
					while (newPage != -1) {
						SetCurrentPage(newPage, false, false);
						if (IsTransferred) {
							return;
						}
						newPage = -1;
						if (!IsCustomizing &&
						    skipPages.Contains(currPage)) {
							newPage = GetPreviousPage();
						}
					}
					if (oldCurrPage != currPage) {
						OnCurrentPageChanged(currPage, false);
					}
				}
			}
		}

		public bool NextEnabled
		{
			get {
				if (!CanChange()) {
					return false;
				}
				using (BeginView()) {
					return GetNextPage() != -1;
				}
			}
		}

		/// <summary>
		/// In standard mode, going back is also blocked on leftMostPage.
		/// </summary>
		public bool PreviousEnabled {
			get {
				if (!CanChange()) {
					return false;
				}
				using (BeginView()) {
					if (IsCustomizing) {
						return GetPreviousPage() != -1;
					}
					else {
						return GetPreviousPage() != -1
						       && !(leftMostPage == currPage);
					}
				}
			}
		}

		public bool FinishEnabled {
			get {
				if (!CanChange()) {
					return false;
				}
				using (BeginView()) {
					return CanFinish;
				}
			}
		}

		public int CurrentPage {
			get {
				using (BeginView()) {
					return currPage;
				}
			}
		}

		public WizardPageInfo GetPageInfo(int pageId) {
			using (BeginView()) {
				WizardPageInfo info;
				if (this.shownPages.TryGetValue(pageId, out info)) {
					return info;
				}
				else {
					return null;
				}
			}
		}

		public virtual int GetExpectedHits(int pageId) {
			using (BeginView()) {
				return 1;
			}
		}

		/// <summary>
		/// Leaving and reaching happen inside one lock, so readers using SyncRoot never see a
		/// half-switched page. A transfer during either hook aborts before the history is touched.
		/// </summary>
		private void SetCurrentPage(int page, bool forward, bool initiatedByController) {
			int oldPage;
			lock (SyncRoot) {
				// Page timers never survive a page change.
				StopTimer();
				oldPage = currPage;
				if (currPage != -1) {
					UpdatePageLeftInfo(currPage);
					OnLeavingPage(forward, initiatedByController);
				}
				if (IsTransferred) {
					return;
				}
				currPage = page;
				OnPageReached(forward, !UpdatePageReachedInfo(currPage));
				if (IsTransferred) {
					return;
				}
				// Pops the entry that led here. If the page reached disallows Previous, the
				// history is cleared, which also disables the Previous button.
				if (!forward) {
					// remove last entry
					previousPages.RemoveAt(previousPages.Count - 1);
					if (!AllowPrevious) {
						previousPages.Clear();
					}
				}
				else {
					if (AllowPrevious) {
						previousPages.Add(oldPage);
					}
					else {
						previousPages.Clear();
					}
				}
			}
		}


		private GaltaVan.Util.TimerEx timer;
		private int m_timerInterval;
		/// <summary>Starts the timer on the wizard's own timer thread.</summary>
		protected void StartTimer(int interval) {
			StartTimer(interval, false);
		}
		/// <summary>
		/// Replaces any running timer. The timer fires once (period -1) and TimerCallback re-arms
		/// it, so OnTimer runs never overlap.
		/// </summary>
		protected void StartTimer(int interval, bool separateThread) {
			lock (SyncRoot) {
				StopTimer();
				this.m_timerInterval = interval;
				this.timer = new TimerEx(TimerCallback, null, interval, -1);
			}
		}

		/// <summary>
		/// Runs OnTimer inside the experiment's security session, then re-arms for the same
		/// interval unless StopTimer zeroed the interval or cleared the timer in the meantime.
		/// </summary>
		private void TimerCallback(Object state) {
			lock (this.SyncRoot) {
				using (SessionTracker.BeginSession(Experiment.SessionId, SecurityContextIds.Experiment)) {
					this.OnTimer();
				}
				if (this.timer != null && this.m_timerInterval > 0) {
					this.timer.Change(this.m_timerInterval, -1);
				}
			}
		}

		protected void StopTimer() {
			lock (this.SyncRoot) {
				if (timer != null) {
					// Zeroing the interval keeps a callback that is already waiting on SyncRoot
					// from re-arming.
					m_timerInterval = 0;
					timer.Dispose();
					timer = null;
				}
			}
		}

		protected virtual void OnTimer() {
		}

		/// <summary>
		/// Transfer, end and discard all stop the timer before or after the base handling.
		/// </summary>
		protected override void OnTransferred(ExperimentController remoteController) {
			base.OnTransferred(remoteController);
			StopTimer();
		}

		protected internal override void OnExperimentEnded(bool forcedEnd)
		{
			StopTimer();
			base.OnExperimentEnded(forcedEnd);
		}

		protected internal override void OnExperimentDiscarded()
		{
			StopTimer();
			base.OnExperimentDiscarded();
		}
	}
}
