/*
 * Runs a multi-page wizard inside a Windows Forms form. Pages are WizardPage children kept at the
 * front of Controls and counted by nWizardPages, and a bottom panel holds the Previous, Next,
 * Finish and Cancel buttons. A sub-wizard registered with a root wizard has its pages moved into
 * the root and its outerWizard set to the root, so ShowPage, UpdateWizardButtons, GetSubWizard and
 * AddSubWizard calls on it forward there. While sub-wizards are entered, a stack routes each
 * button click to the innermost one first and falls back to the root's virtual Start, Next,
 * Previous and Finish. After every page change DoUpdateWizardButtons recomputes button state and
 * layout, either at once or on the next idle event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Each page is a WizardPage child control. The designer verbs and the design-mode branches
	/// only step through those pages, without calling any wizard logic.
	/// </summary>
	[Designer(typeof(WizardForm.Designer))]
	public class WizardForm : System.Windows.Forms.Form, IWizard, IDisplayStateListener {
		private System.Windows.Forms.Panel buttonPanel;
		private WizardButton previousButton;
		private System.Windows.Forms.Button finishButton;
		private WizardButton nextButton;
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Taken after InitializeComponent, so the Next text can go back to its normal colour after
		/// it has been shown in dark red for an invalid state.
		/// </summary>
		private Color m_defaultButtonForeColor;

		public event EventHandler SelectedPageChanged;
		public event SelectedPageChangingEventHandler SelectedPageChanging;

		/// <summary>
		/// Maps a plain Control shown through ShowPage(Control, ...) to the WizardPage that wraps
		/// it. An entry is kept only when the page is not disposed on leaving, so showing the page
		/// again reuses the same wrapper.
		/// </summary>
		private ListDictionary wrappedPages = new ListDictionary();

		/// <summary>
		/// Holds SubWizardEntry records for registered sub-wizards. It is filled only on the root
		/// wizard and searched linearly, either by owner and id or by instance.
		/// </summary>
		private ArrayList subWizards = new ArrayList();
		/// <summary>
		/// Stack of the sub-wizards that are currently entered. The last element is the innermost
		/// one and gets button clicks first.
		/// </summary>
		private List<SubWizardForm> activeSubWizards = new List<SubWizardForm>();

		public WizardForm() {
			// Required designer support
			this.InitializeComponent();

			this.m_defaultButtonForeColor = nextButton.ForeColor;

			this.wizardPages = new PageCollection(this);

			if(this.DesignMode) {
				this.finishButton.Enabled = false;
				this.previousButton.Enabled = false;
				this.nextButton.Enabled = false;
			}

			// The designer width of Next, used as its minimum width when it is resized to fit its
			// text.
			this.stdNextButtonWidth = nextButton.Width;

			// The gap between Cancel's right edge and the panel's right edge, kept as the right
			// margin whenever the buttons are laid out again.
			this.buttonRightBorder = buttonPanel.Width -
				this.cancelButton.Right;
		}

		
		public virtual void OnShow() {
			
		}

		public virtual void OnHide() {
			
		}

		/// <summary>
		/// The button handlers call these hooks when no active sub-wizard takes the click; the base
		/// versions do nothing.
		/// </summary>
		public virtual void Start() {

		}

		public virtual void Next() {

		}

		public virtual void Previous() {

		}

		public virtual void Finish() {

		}

		protected Button NextButton {
			get {return nextButton; }
		}


		/// <summary>
		/// DoUpdateWizardButtons reads these state properties. The base values disable Previous,
		/// Next and Finish until a subclass overrides them.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public virtual bool IsFirstPage {
			get {
				return false;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool IsLastPage {
			get {
				return false;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool NextEnabled {
			get {
				return false;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool NextValid {
			get {
				return true;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public virtual bool PreviousEnabled {
			get {
				return false;
			}
		}
	
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual bool FinishEnabled {
			get {
				return false;
			}
		}

		/// <summary>
		/// When the current wizard returns a non-null message, nextButton_Click asks a Yes/No
		/// question before it advances.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public virtual String NextConfirmationMessage {
			get {
				return null;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual String NextDescription {
			get {
				return null;
			}
		}

		/// <summary>
		/// A null or empty value falls back to the default "next&gt;&gt;" resource string.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual String NextText {
			get {
				return null;
			}
		}

		private bool allowCancel;

		[Description("Indicates whether the user is allowed to cancel the wizard.")]
		[DefaultValue(false)]
		public bool AllowCancel
		{
			get
			{
				return allowCancel;
			}
			set
			{
				this.allowCancel = value;
				// Cancel's visibility and the right-to-left button layout both depend on this
				// flag, so the buttons are laid out again.
				this.UpdateWizardButtons();
			}
		}

		private PageCollection wizardPages;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PageCollection WizardPages {
			get { return this.wizardPages; }
		}

		/// <summary>
		/// Works only in design mode, where it enables buttons by the selected page's position. For
		/// example, with 3 pages and index 2 selected, Next is disabled and Previous is enabled.
		/// </summary>
		void UpdateDesignButtons() {

			if(this.DesignMode) {
				if(this.selectedPage != null) {
					int si = this.wizardPages.IndexOf(selectedPage);

					this.nextButton.Enabled = si < nWizardPages-1;
					this.previousButton.Enabled = si > 0;
				} else{
					this.nextButton.Enabled = nWizardPages > 0;
					this.previousButton.Enabled = false;
				}
			}
		}

		/// <summary>
		/// OnControlAdded moves each new page to index nWizardPages, so pages fill Controls[0..n-1]
		/// ahead of buttonPanel; PageCollection and PageEnumerator rely on this.
		/// </summary>
		private int nWizardPages = 0;
		private System.Windows.Forms.GroupBox divider;
		/// <summary>
		/// This is the confirmation box for Next that is currently open, together with the page it
		/// was opened on; DoUpdateWizardButtons closes it if the page changes.
		/// </summary>
		private GaltaVan.UI.AdvMessageBox nextMessageBox;
		private WizardPage nextMessageBoxPage;
		private int stdNextButtonWidth;
		private int buttonRightBorder;
		private WizardPage selectedPage;
		/// <summary>
		/// Belongs to the page currently shown; ShowPage disposes that page when switching away if
		/// this is set.
		/// </summary>
		private bool disposePageWhenLeaving;
		private Button cancelButton;

		/// <summary>
		/// Returns the innermost active sub-wizard, or this wizard when none is active.
		/// </summary>
		private WizardForm CurrentWizard
		{
			get
			{
				if (activeSubWizards.Count > 0) {
					return activeSubWizards[activeSubWizards.Count - 1];
				} else {
					return this;
				}
			}
		}

		void DoUpdateWizardButtons()
		{
			// A pending Next confirmation is dropped once the page it asked about is no longer
			// selected.
			if (nextMessageBox != null && this.SelectedPage != nextMessageBoxPage) {
				nextMessageBox.Close();
				nextMessageBox = null;
			}

			if (!IsHandleCreated) {
				// UpdateWizardButtons called during initialization
				// just ignore that for now and update when the handle
				// is first created
				return;
			}

			bool allowNext = true;
			bool validNext = true;
			bool allowPrevious = true;
			bool allowFinish = true;

			// With sub-wizards active, Next is allowed only if every active sub-wizard allows it,
			// and the same holds for Finish. Previous is blocked by any sub-wizard that is not on
			// its first page and does not allow it.
			if (activeSubWizards.Count > 0) {
				int i = activeSubWizards.Count;

				while (--i >= 0) {
					SubWizardForm subWizard = activeSubWizards[i];

					if (!subWizard.NextEnabled) {
						allowNext = false;
					}

					if (!subWizard.FinishEnabled) {
						allowFinish = false;
					}

					if (!subWizard.IsFirstPage && !subWizard.PreviousEnabled) {
						allowPrevious = false;
					}
				}

				// When no sub-wizard allows Next but all of them can finish, finishing returns to
				// the root. For example, one sub-wizard with NextEnabled false and FinishEnabled
				// true leaves the decision to the root's NextEnabled and FinishEnabled.
				if(allowNext) 
					allowFinish = false;
				else if (allowFinish) {
					allowNext = this.NextEnabled;
					allowFinish = this.FinishEnabled;
				}

				if (allowPrevious)
					allowPrevious = this.PreviousEnabled;
			} else {
				allowNext = this.NextEnabled;
				// Validity matters only while Next is enabled, so a disabled Next is never shown
				// in red.
				validNext = this.NextValid || !allowNext;
				allowPrevious = this.PreviousEnabled;
				allowFinish = this.FinishEnabled;
			}

			previousButton.Enabled = allowPrevious;

			nextButton.Enabled = allowNext;
			
			// When the next button is enabled but the current state
			// is not valid, the next button's text is colored in red
			// to indicate that the state is invalid

			nextButton.ForeColor = validNext ? m_defaultButtonForeColor : Color.DarkRed;

			bool showPrevious = true;
			// Next and Finish share one slot. Next is shown when it is allowed, or disabled when
			// neither is allowed; Finish is shown only when it is allowed.
			bool showNext = allowNext || (!allowNext && !allowFinish);
			bool showFinish = allowFinish;
		
			nextButton.Visible = showNext;
			nextButton.Enabled = allowNext;
			finishButton.Visible = showFinish;

			int buttonBorderWidth = SystemInformation.Border3DSize.Width;

			if (allowNext) {
				this.AcceptButton = nextButton;
			}

			if (showNext) {
				String buttonText = null;
				bool found = false;

				// The text comes from the innermost sub-wizard that is not on its last page,
				// otherwise from this wizard.
				for(int i = activeSubWizards.Count-1; i >= 0; i--) {
					if(!activeSubWizards[i].IsLastPage) {
						buttonText = activeSubWizards[i].NextText;
						found = true;
						break;
					}
				}

				if(!found)
					buttonText = this.NextText;

				if (buttonText == null || buttonText.Length == 0)
					buttonText = LabAssistantResources.GetDefaultString("next>>");

				this.nextButton.Text = buttonText;

				string buttonDesc = this.CurrentWizard.NextDescription;

				Graphics g = nextButton.CreateGraphics();
				int size = (int) g.MeasureString(nextButton.Text, nextButton.Font).Width;

				// The measured text plus eight border widths, never less than the designer width.
				// For example, 60 px of text with 2 px borders gives 76, which is used when the
				// standard width is 75.
				int desiredWidth = size + 8*buttonBorderWidth;

				nextButton.Width = Math.Max(stdNextButtonWidth,desiredWidth);
			}

			// Buttons are placed from the right margin leftwards, each followed by a gap of two
			// border widths, and hidden buttons take no space. With Cancel hidden, the next
			// visible button moves into Cancel's place.
			int rightEdge = this.buttonPanel.Width - buttonRightBorder;

			if (this.allowCancel) {
				cancelButton.Left = rightEdge - cancelButton.Width;
				rightEdge -= cancelButton.Width + 2*buttonBorderWidth;
			}
			cancelButton.Visible = this.allowCancel;
				
			if (showFinish) {
				finishButton.Left = rightEdge - finishButton.Width;
				rightEdge -= finishButton.Width + 2*buttonBorderWidth;
			}

			if (showNext) {
				nextButton.Left = rightEdge - nextButton.Width;
				rightEdge -= nextButton.Width + 2*buttonBorderWidth;
			}
				
			if (showPrevious) {
				previousButton.Left = rightEdge - previousButton.Width;
			}
		}

		void DoUpdateWizardButtons(object source, EventArgs e)
		{
			// Unsubscribes itself, so one delayed request produces one update on the next idle
			// event.
			SafeApplication.Idle -= this.DoUpdateWizardButtons;
			DoUpdateWizardButtons();
		}

		public void UpdateWizardButtons(bool delayed)
		{
			// Only the root's buttons are on screen, so a sub-wizard hands the update to its root.
			// In design mode nothing is updated here.
			if (OuterWizard != null) {
				OuterWizard.UpdateWizardButtons(delayed);
				return;
			}

			if(!DesignMode) {
				if (delayed) {
					SafeApplication.Idle += this.DoUpdateWizardButtons;
				} else {
					DoUpdateWizardButtons();
				}
			}
		}

		public void UpdateWizardButtons()
		{
			UpdateWizardButtons(delayedButtonsUpdate);
		}

		bool delayedButtonsUpdate = false;

		public bool DelayedButtonsUpdate 
		{
			get
			{
				return delayedButtonsUpdate;
			}
			set
			{
				delayedButtonsUpdate = value;
			}
		}

		WizardForm outerWizard = null;

		/// <summary>
		/// The root wizard that this sub-wizard was merged into; AddSubWizard sets it, and it is
		/// null on the root itself.
		/// </summary>
		internal WizardForm OuterWizard
		{
			get
			{
				return outerWizard;
			}
			set
			{
				outerWizard = value;
			}
		}

		/// <summary>
		/// Returns the first entry matching both owner and id, so the same id can exist under
		/// different owners. Sub-wizards added through ShowSubWizard have a null owner.
		/// </summary>
		SubWizardForm GetSubWizard(WizardForm owner, int id)
		{
			// search for first subwizard with matching id
			for (int i = 0; i < subWizards.Count; i++) {
				SubWizardEntry entry = (SubWizardEntry) subWizards[i];

				if (entry.owner == owner && entry.subWizard.Id == id) {
					return entry.subWizard;
				}
			}

			return null;
		}

		/// <summary>
		/// On a sub-wizard this resolves in the root, with the root as owner.
		/// </summary>
		public SubWizardForm GetSubWizard(int id)
		{
			if (outerWizard != null) {
				return outerWizard.GetSubWizard(id);
			} else {
				return GetSubWizard(this, id);
			}
		}

		SubWizardEntry GetSubWizardEntry(SubWizardForm subWizard)
		{
			// search for subwizard
			for (int i = 0; i < subWizards.Count; i++) {
				SubWizardEntry entry = (SubWizardEntry) subWizards[i];

				if (entry.subWizard == subWizard) {
					return entry;
				}
			}

			return null;
		}

		protected virtual void OnSelectedPageChanged(EventArgs e)
		{
			if (SelectedPageChanged != null)
				SelectedPageChanged(this, e);
		}

		protected virtual void OnSelectedPageChanging(SelectedPageChangingEventArgs e)
		{
			if (SelectedPageChanging != null)
				SelectedPageChanging(this, e);
		}

		/// <summary>
		/// Raises Changing before any change, adds the page as a child if it is not one, hides the
		/// old page and disposes it if it was flagged, then shows the new page and raises Changed.
		/// Showing the already selected page does nothing and raises no events.
		/// </summary>
		public void ShowPage(WizardPage newPage, bool disposeWhenLeaving) {
			if (outerWizard != null) {
				outerWizard.ShowPage(newPage, disposeWhenLeaving);
				return;
			}

			if (newPage == this.selectedPage) {
				return;
			}
			
			if (!DesignMode) {
				OnSelectedPageChanging(new SelectedPageChangingEventArgs(this.selectedPage,newPage));
			}

			// Adding the page runs OnControlAdded, which counts it as a wizard page and moves it
			// into the page range.
			if (newPage != null && newPage.Parent != this) {
				this.Controls.Add(newPage);
			}

			if (this.selectedPage != null) {
				this.selectedPage.Visible = false;

				// Uses the flag stored when the old page was shown, not the disposeWhenLeaving
				// argument of this call.
				if (disposePageWhenLeaving) {
					this.selectedPage.Dispose();
				}
			}

			this.selectedPage = newPage;

			if (this.selectedPage != null) {
				this.selectedPage.PerformLayout();
				this.selectedPage.Visible = true;

				if (DesignMode) {
					ISelectionService selService = (ISelectionService)this.GetService(typeof(ISelectionService));
					if (selService != null) {
						selService.SetSelectedComponents(new WizardPage[]{this.selectedPage},
							SelectionTypes.Replace);
					}
				}
			}

			this.disposePageWhenLeaving = disposeWhenLeaving;

			if (!DesignMode) {
				OnSelectedPageChanged(EventArgs.Empty);
			}
			
			UpdateWizardButtons();
			UpdateDesignButtons();
		}

		/// <summary>
		/// Wraps any control in a WizardPage sized to the form's client area. With border 0 the
		/// control fills the wrapper; otherwise it is inset and anchored. For example, a 706x406
		/// client area with border 10 gives location (10,10) and size 686x386.
		/// </summary>
		public void ShowPage(Control page, int borderWidth, bool disposeWhenLeaving) {
			if (outerWizard != null) {
				outerWizard.ShowPage(page, borderWidth, disposeWhenLeaving);
				return;
			}

			// A Form can only be hosted inside another control if it is a non-top-level child with
			// no border.
			// Mono hides a form whose TopLevel is set to false again (a page shown a second time).
			if (page is Form && ((Form) page).TopLevel) {
				((Form) page).FormBorderStyle = FormBorderStyle.None;
				((Form) page).TopLevel = false;
			}

			if (wrappedPages.Contains (page)) {
				WizardPage wrapper = (WizardPage) wrappedPages[page];
				wrapper.ClientSize = this.ClientSize;
				
				if (borderWidth == 0) {
					page.Dock = DockStyle.Fill;
				} else {
					page.Location = new Point(borderWidth,borderWidth);
					Size s = this.ClientSize;
					page.Size = new Size(s.Width-2*borderWidth,s.Height-2*borderWidth);
					page.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | 
						AnchorStyles.Left | AnchorStyles.Right;
				}

				
				ShowPage(wrapper, disposeWhenLeaving);

				// The cached wrapper is now flagged for disposal when it is left, so its map entry
				// is removed.
				if (disposeWhenLeaving) {
					wrappedPages.Remove (page);
				}
			} else {
				WizardPage wrappedPage = new WizardPage();
				wrappedPage.ClientSize = this.ClientSize;

				if (borderWidth == 0) {
					page.Dock = DockStyle.Fill;
				} else {
					page.Location = new Point(borderWidth,borderWidth);
					Size s = this.ClientSize;
					page.Size = new Size(s.Width-2*borderWidth,s.Height-2*borderWidth);
					page.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | 
						AnchorStyles.Left | AnchorStyles.Right;
				}


				wrappedPage.Controls.Add(page);
				page.Visible = true;
				ShowPage(wrappedPage, disposeWhenLeaving);
				// A wrapper is cached only when it will survive being left.
				if (!disposeWhenLeaving) {
					wrappedPages[page] = wrappedPage;
				}
			}
		}

		public void ShowPage(Control page, bool disposeWhenLeaving) {
			ShowPage(page, 0, disposeWhenLeaving);
		}

		/// <summary>
		/// Looks first for a page of this wizard with the given id, then for a sub-wizard
		/// registered under it with that id. A sub-wizard that is found is pushed and then started
		/// when going forward or reanimated when going back. Otherwise the call throws
		/// ArgumentException.
		/// </summary>
		void ShowPage(WizardForm wizard, int pageId, WizardDirection direction) {
			if (outerWizard != null) {
				outerWizard.ShowPage(wizard, pageId, direction);
				return;
			}

			foreach (WizardPage wizardPage in WizardPages) {
				if (wizardPage.Wizard == wizard && wizardPage.Id == pageId) {
					this.ShowPage(wizardPage, false);
					return;
				}
			}

			SubWizardForm subWizard = GetSubWizard(wizard, pageId);

			if (subWizard != null) {
				activeSubWizards.Add(subWizard);
				if (direction == WizardDirection.Forward) {
					subWizard.Start();
				} else {
					subWizard.Reanimate();
				}

				return;
			}

			throw new ArgumentException ("No page with id " + pageId +
				" exists.");

		}

		public virtual void ShowPage(int pageId, WizardDirection direction) {
			ShowPage (this, pageId, direction);
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WizardPage SelectedPage {
			get { return this.selectedPage; }
			// A page set through this property is never disposed when it is left.
			set { this.ShowPage(value, false); }
		}

		/// <summary>
		/// Pops the innermost sub-wizard and disposes it if it was registered with
		/// disposeWhenLeaving.
		/// </summary>
		private void LeaveSubWizard()
		{
			if (activeSubWizards.Count > 0) {
				SubWizardEntry entry = GetSubWizardEntry(activeSubWizards[activeSubWizards.Count-1]);

				if (entry.disposeWhenLeaving) {
					entry.subWizard.Dispose();
				}

				activeSubWizards.RemoveAt(activeSubWizards.Count-1);
			}
		}

		private class SubWizardEntry 
		{
			internal WizardForm owner;
			internal SubWizardForm subWizard;
			internal bool disposeWhenLeaving;

			internal SubWizardEntry(WizardForm owner, SubWizardForm subWizardForm, bool disposeWhenLeaving) 

			{
				this.owner = owner;
				this.subWizard = subWizardForm;
				this.disposeWhenLeaving = disposeWhenLeaving;
			}
		}

		/// <summary>
		/// Moves the sub-wizard's pages into the root's Controls, where OnControlAdded counts them
		/// and ShowPage can find them. The array copy is needed because adding a control to a new
		/// parent removes it from the sub-wizard's collection while that collection is being read.
		/// </summary>
		void AddSubWizard(WizardForm owner, SubWizardForm subWizard, 
			bool disposeWhenLeaving)
		{
			if (outerWizard != null) {
				outerWizard.AddSubWizard(owner, subWizard, disposeWhenLeaving);
			} else {
				WizardPage[] pages = new WizardPage[subWizard.WizardPages.Count];
				subWizard.WizardPages.CopyTo(pages, 0);
				this.Controls.AddRange(pages);

				ExtractedControlsTracker.controlsExtracted (subWizard, this);
                subWizard.outerWizard = this;
                subWizard.Disposed += this.subWizard_Disposed;

				subWizards.Add(new SubWizardEntry(owner,subWizard,disposeWhenLeaving));
			}
		}

		public void ShowSubWizard(SubWizardForm subWizard, WizardDirection direction,
			bool disposeWhenLeaving)
		{
			if (outerWizard != null) {
				outerWizard.ShowSubWizard(subWizard, direction, disposeWhenLeaving);
			} else {
				// A sub-wizard shown here without prior registration is registered with a null
				// owner.
				SubWizardEntry entry = GetSubWizardEntry(subWizard);

				if (entry == null) {
					AddSubWizard(null, subWizard, disposeWhenLeaving);
				}

				activeSubWizards.Add(subWizard);

				if (direction == WizardDirection.Forward) {
					subWizard.Start();
				} else {
					subWizard.Reanimate();
				}
			}
		}

		/// <summary>
		/// Registers with this wizard as owner, so ShowPage(id) on this wizard can reach it; it is
		/// not disposed when it is left.
		/// </summary>
		public void AddSubWizard(SubWizardForm subWizard)
		{
			AddSubWizard(this, subWizard, false);
		}

		protected override void OnHandleCreated(EventArgs e) 
		{
			base.OnHandleCreated (e);

			// Button updates before the handle exists are ignored, so the first real update runs
			// here, synchronously.
			UpdateWizardButtons(false);
		}

		protected override void Dispose(bool disposing) {
			if(disposing) {
				if(components != null) {
					components.Dispose();
				}

				// Each sub-wizard is unsubscribed before it is disposed, so subWizard_Disposed
				// cannot remove entries from subWizards while this loop indexes it.
				for (int i = 0; i < subWizards.Count; i++) {
					SubWizardEntry entry = (SubWizardEntry) subWizards[i];

					entry.subWizard.Disposed -= new EventHandler(subWizard_Disposed);
					entry.subWizard.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Moves the new page to index nWizardPages and then increments the count. For example,
		/// with Controls = [buttonPanel], the added page goes to index 0 and the count becomes 1.
		/// In design mode the first page is selected automatically.
		/// </summary>
		protected override void OnControlAdded(ControlEventArgs e) {
			if(e.Control is WizardPage) {
				this.Controls.SetChildIndex(e.Control, this.nWizardPages++);

				if(this.nWizardPages==1 && this.DesignMode) 
					this.SelectedPage = (WizardPage) e.Control;

				UpdateDesignButtons();
			}

			base.OnControlAdded (e);
		}

		/// <summary>
		/// If the selected page is removed, design mode selects the first remaining page and run
		/// mode selects none.
		/// </summary>
		protected override void OnControlRemoved(ControlEventArgs e) {
			if(e.Control is WizardPage) {
				nWizardPages--;

				if(e.Control == this.selectedPage) {
					if(this.DesignMode && nWizardPages>0) {
						this.SelectedPage = (WizardPage) this.Controls[0];
					} else {
						this.SelectedPage = null;
					}
				}

				UpdateDesignButtons();
			}

			base.OnControlRemoved (e);
		}

		#region Designer

		internal class Designer : System.Windows.Forms.Design.ControlDesigner {
			public override DesignerVerbCollection Verbs {
				get {

					return new DesignerVerbCollection( new DesignerVerb[] {
						 new DesignerVerb("Add page", new EventHandler(((WizardForm)this.Control).WizardForm_AddPage)),
						 new DesignerVerb("Remove page", new EventHandler(((WizardForm)this.Control).WizardForm_RemovePage))
																			   } );
				}
			}
		}

		/// <summary>
		/// An IList view of the first nWizardPages entries of the owner's Controls. Every change
		/// goes through Controls, so OnControlAdded and OnControlRemoved keep the count right.
		/// Insert and setting by index throw.
		/// </summary>
		public class PageCollection : IList {
			WizardForm owner;

			internal PageCollection(WizardForm owner) {
				this.owner = owner;
			}
			
			#region IList implementation
			
			public bool IsFixedSize { get { return false; }}
			public bool IsReadOnly  { get { return false; } }

			public bool IsSynchronized { get { return false; } }
			public object SyncRoot { get { return this; } }

			/// <summary>
			/// Removes from the last page to the first, so the remaining indices stay valid.
			/// </summary>
			public void Clear() {
				for(int i=owner.nWizardPages-1;i>=0;i--)
					owner.Controls.RemoveAt(i);
			}

			public int Count { get { return owner.nWizardPages; } }

			public void CopyTo(Array dest, int index) {
				for(int i=0;i<owner.nWizardPages;i++)
					dest.SetValue(owner.Controls[i], i);
			}

			public WizardPage this[int index] {
				get { return (WizardPage) owner.Controls[index]; }
			}

			object IList.this[int index] {
				get { return owner.Controls[index]; }

				set {throw new InvalidOperationException("Cannot set");}
			}
			
			/// <summary>
			/// The new page is moved to the end of the page range, so its index is the count minus
			/// one.
			/// </summary>
			public int Add(WizardPage page) {
				owner.Controls.Add(page);
				return owner.nWizardPages - 1;
			}

			int IList.Add(object page) {
				owner.Controls.Add((WizardPage) page);
				return owner.nWizardPages-1;
			}

			void IList.Insert(int index, object page) 
			{
				throw new InvalidOperationException("Cannot Insert, use Add instead");
			}

			public void AddRange(WizardPage[] pages) {
				owner.Controls.AddRange(pages);
			}

			public bool Contains(WizardPage page) {
				return owner.Controls.Contains(page);

			}

			bool IList.Contains(object page) {
				return owner.Controls.Contains((WizardPage) page);
			}

			public int IndexOf(WizardPage page) {
				return owner.Controls.IndexOf(page);
			}

			int IList.IndexOf(object page) {
				return IndexOf((WizardPage) page);
			}

			public void Remove(WizardPage page) {
				owner.Controls.Remove(page);
			}

			void IList.Remove(object page) {
				owner.Controls.Remove((WizardPage) page);
			}

			public void RemoveAt(int index) {
				owner.Controls.RemoveAt(index);
			}

			public IEnumerator GetEnumerator() {
				return new PageEnumerator(owner.Controls,
					owner.nWizardPages);
			}
			
			#endregion
			
		}

		/// <summary>
		/// Walks indices 0..n-1 with the page count taken at creation.
		/// </summary>
		private sealed class PageEnumerator : IEnumerator {
			Control.ControlCollection controls;
			int nWizardPages;
			int index = -1;

			internal PageEnumerator(Control.ControlCollection controls,
				int nWizardPages) 
			{
				this.controls = controls;
				this.nWizardPages = nWizardPages;
			}

			public object Current {
				get { return this.controls[index]; }
			}

			public bool MoveNext() {
				if(index<nWizardPages-1) {
					index++;
					return true;
				} else {
					return false;
				}
			}

			public void Reset() {
				index = -1;
			}
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonPanel = new System.Windows.Forms.Panel();
			this.previousButton = new WizardButton();
			this.divider = new System.Windows.Forms.GroupBox();
			this.finishButton = new System.Windows.Forms.Button();
			this.nextButton = new WizardButton();
			this.cancelButton = new System.Windows.Forms.Button();
			this.buttonPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonPanel
			// 
			this.buttonPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.cancelButton,
																					  this.previousButton,
																					  this.divider,
																					  this.finishButton,
																					  this.nextButton});
			this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.buttonPanel.Location = new System.Drawing.Point(0, 366);
			this.buttonPanel.Name = "buttonPanel";
			this.buttonPanel.Size = new System.Drawing.Size(706, 40);
			this.buttonPanel.TabIndex = 3;
			this.buttonPanel.Text = "panel4";
			// 
			// previousButton
			// 
			this.previousButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.previousButton.Location = new System.Drawing.Point(392, 10);
			this.previousButton.Name = "previousButton";

			this.previousButton.TabIndex = 0;
			this.previousButton.Text = "<< Previous";
			this.previousButton.Click += new System.EventHandler(this.previousButton_Click);
			// 
			// divider
			// 
			this.divider.Dock = System.Windows.Forms.DockStyle.Top;
			this.divider.Name = "divider";
			this.divider.Size = new System.Drawing.Size(706, 2);
			this.divider.TabIndex = 3;
			this.divider.TabStop = false;
			// 
			// finishButton
			// 
			this.finishButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.finishButton.Location = new System.Drawing.Point(546, 10);
			this.finishButton.Name = "finishButton";
			this.finishButton.TabIndex = 2;
			this.finishButton.Text = "Finish";
			this.finishButton.Click += new System.EventHandler(this.finishButton_click);
			// 
			// nextButton
			// 
			this.nextButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.nextButton.Location = new System.Drawing.Point(468, 10);
			this.nextButton.Name = "nextButton";

			this.nextButton.TabIndex = 1;
			this.nextButton.Text = "Next >>";
			this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(624, 10);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			// 
			// WizardForm
			// 
			this.AcceptButton = this.nextButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(706, 406);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.buttonPanel});
			this.Name = "WizardForm";
			this.Text = "WizardForm";

			this.buttonPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		
		#region Event Handlers
		/// <summary>
		/// Starting from the innermost sub-wizard, one that is not on its first page handles the
		/// click. One on its first page is undone and popped, and the search moves outward. When
		/// every sub-wizard has been popped, the root's Previous runs. In design mode the button
		/// just steps back one page.
		/// </summary>
		void previousButton_Click(object sender, EventArgs e) {
			if (!DesignMode) {
				int i = activeSubWizards.Count;

				while (--i >= 0) {
					if (!activeSubWizards[i].IsFirstPage) {
						activeSubWizards[i].Previous ();
						return;
					} else {
						activeSubWizards[i].UndoStart ();

						LeaveSubWizard();
					}
				}

				Previous ();
			} else {
				if (this.SelectedPage != null) {
					int si = this.WizardPages.IndexOf(SelectedPage);

					if (si > 0) {
						this.SelectedPage = (WizardPage) this.Controls[si-1];
					}
				}
			}
		}

		void nextButton_Click(object sender, System.EventArgs e)
		{
			if (!DesignMode) {
				string confirmationMessage =
					CurrentWizard.NextConfirmationMessage;

				if (confirmationMessage != null) {
					nextMessageBox = new AdvMessageBox(confirmationMessage, 
						LabAssistantCore.ApplicationName, 
						MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, 
						MessageBoxDefaultButton.Button2);

                    nextMessageBoxPage = this.SelectedPage;

					try {
                        // Only Yes continues. The field is cleared in every case, including when
                        // Show throws.
                        if (nextMessageBox.Show() != DialogResult.Yes) {
                            return;
                        }
					} finally {
						nextMessageBox = null;
					}
				}

				int i = activeSubWizards.Count;

				// The innermost sub-wizard that allows Next handles the click. One that can only
				// finish is finished and popped, and one that can do neither is skipped but stays
				// on the stack. The root's Next runs only when no sub-wizard handled the click.
				while (--i >= 0) {
					SubWizardForm subWizard = activeSubWizards[i];

					if (subWizard.NextEnabled) {
						subWizard.Next();
						return;
					} else if (subWizard.FinishEnabled) {
						subWizard.Finish();
						LeaveSubWizard();
					}
				}

				Next();
			} else {
				// In design mode Next selects the first page, or the following page if one is
				// already selected.
				if (this.SelectedPage == null) {
					if (this.nWizardPages > 0) {
						this.SelectedPage = (WizardPage) this.Controls[0];
					}
				} else {
					int si = this.WizardPages.IndexOf(this.SelectedPage);

					if (si < this.nWizardPages-1) {
						this.SelectedPage = (WizardPage) this.Controls[si+1];
					}
				}
			}
		}

		void finishButton_click(object source, EventArgs e) {
			int i = activeSubWizards.Count;

			// Sub-wizards are finished and popped from the innermost outwards until one cannot
			// finish, and the root's Finish runs only if all of them finished. For example, with
			// the stack [A, B] where only B can finish, B is finished, A stays, and the root's
			// Finish is not called.
			while (--i >= 0) {
				SubWizardForm subWizard = activeSubWizards[i];

				if (subWizard.FinishEnabled) {
					subWizard.Finish();
					LeaveSubWizard();
				} else {
					return;
				}
			}

			Finish();
		}

		private void subWizard_Disposed(object source, EventArgs e)
		{
			SubWizardForm subWizard = (SubWizardForm) source;

			// Dispose of all pages associated with this sub wizard
			int i = WizardPages.Count;

			while (--i >= 0) {
				WizardPage page = WizardPages[i];
				if (page.Wizard == subWizard) {
					page.Dispose ();
				}
			}

			SubWizardEntry entry = GetSubWizardEntry (subWizard);

			if (entry != null) {
				subWizards.Remove (entry);
			}

			subWizard.Disposed -= new EventHandler(subWizard_Disposed);
		}

		/// <summary>
		/// The designer's "Add page" verb; the new page is counted by OnControlAdded.
		/// </summary>
		void WizardForm_AddPage(object source, EventArgs e) {
			this.Controls.Add(new WizardPage());
		}

		/// <summary>
		/// The designer's "Remove page" verb; OnControlRemoved then picks another selected page.
		/// </summary>
		void WizardForm_RemovePage(object source, EventArgs e) {
			if(this.SelectedPage!=null)
				this.Controls.Remove(this.SelectedPage);
		}

		#endregion
	}

}
