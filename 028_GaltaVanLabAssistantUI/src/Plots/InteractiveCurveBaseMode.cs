/*
 * Lets the user choose one data curve and hands it to a subclass to fit, while a small topmost
 * info window sits left of the plot area. On entry it reuses a single selected data curve, or
 * installs a part selector and waits for a click; either way StartOperating shows the curve name
 * and calls StartFitting. A focus counter is raised by the control's focus events and by
 * FocusRetainer scopes. While the window is shown, each idle tick checks it, and the mode leaves
 * itself once nothing holds focus.
 */
namespace GaltaVan.LabAssistant.UI.Plots {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.UI.Components;
    using GaltaVan.Util;
    using GaltaVan.UI.Plots;
    using GaltaVan.WinInterop;
    using GaltaVan.UI;

    public abstract class InteractiveCurveBaseMode : IUIMode {
        readonly IPlotContainer m_plotContainer;
        readonly Control         m_control;

        XYCurve             m_fitXyCurve;
		Form                m_infoForm;
        /// <summary>
        /// True only between ShowInfoForm and HideInfoForm or CloseInfoForm; it also marks whether
        /// Application_Idle is subscribed, so the handler is never added twice.
        /// </summary>
        bool                m_infoFormShown;

        /// <summary>
        /// Count of current focus holders: the control (set to 1 on entry), controls added through
        /// IncludeControlFocus, and live FocusRetainer objects. At zero or below, the idle check
        /// leaves the mode.
        /// </summary>
        int                 m_numFocii;

        class PlotSelectionListener : IPlotSelectionListener {
            InteractiveCurveBaseMode owner;
            
            
            internal PlotSelectionListener (InteractiveCurveBaseMode owner) {
                this.owner = owner;
            }

            public void plotPartsSelected(PlotPart[] plotParts) {
            }
        }
        PlotSelectionListener plotSelectionListener;


        public InteractiveCurveBaseMode(IPlotContainer plotContainer, Control control)
        {
            this.m_plotContainer = plotContainer;
            this.m_control       = control;
            
            plotSelectionListener = new PlotSelectionListener (this);
        }

		protected XYCurve FitXYCurve {
			get{
				return this.m_fitXyCurve;
			}
		}

		protected Form InfoForm {
			get {
				return m_infoForm;
			}
		}

		protected void ShowInfoForm() {
			// Example: a plot part area with left 100 and top 40 and a form 180 wide gives control
			// point (-80, 40), so the form's right edge meets the plot area's left edge; the point
			// is then converted to screen coordinates.
			if (!this.m_infoFormShown && m_infoForm != null) {
                RectangleF plotPartArea = m_plotContainer.getPlot().PlotPartArea;
                Point location = new Point((int)(plotPartArea.Left) -m_infoForm.Width, (int) plotPartArea.Top);
                location = m_control.PointToScreen(location);
	            m_infoForm.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                m_infoForm.Location = location;
				

				// SetWindowPos with NOMOVE, NOSIZE and NOACTIVATE only changes the z-order to
				// topmost, and SW_SHOWNOACTIVATE shows the window without taking focus, so the
				// focus count is not disturbed.
				IntPtr hWnd = m_infoForm.Handle;
                const uint flags = User.SWP_NOMOVE | User.SWP_NOSIZE | User.SWP_NOACTIVATE;

				User.SetWindowPos(hWnd, User.HWND_TOPMOST,
					0,0,0,0,flags);
				User.ShowWindow(m_infoForm.Handle, User.SW_SHOWNOACTIVATE);
				m_infoForm.Update();
				this.m_infoFormShown = true;
                // Idle polling runs only while the window is visible; Hide and Close remove an
                // equal delegate, which matches because delegate equality compares target and
                // method.
                Application.Idle += new EventHandler(Application_Idle);
			}
		}
        void HideInfoForm() {
            if (this.m_infoFormShown) {
                Application.Idle -= new EventHandler(Application_Idle);
                User.ShowWindow(m_infoForm.Handle, 0);
                this.m_infoFormShown = false;
            }
        }
        /// <summary>
        /// Only a shown form is closed and dropped; afterwards SetInfoText and SetPlotText do
        /// nothing until onEnterMode creates a new form.
        /// </summary>
        void CloseInfoForm() {
            if (this.m_infoFormShown) {
                Application.Idle -= new EventHandler(Application_Idle);
                m_infoForm.Close();
                m_infoForm = null; 
                this.m_infoFormShown = false;
            }
        }


        /// <summary>
        /// Counts focus on extra controls too, so moving focus between counted controls keeps the
        /// mode alive.
        /// </summary>
        protected void IncludeControlFocus(Control control) {
            control.GotFocus += new System.EventHandler(control_GotFocus);
            control.LostFocus += new System.EventHandler(control_LostFocus);
        }
        protected void SetInfoText(string info) {
            if (m_infoForm != null) {
                SetInfoText(m_infoForm, info);
            }
        }
        protected void SetPlotText(string curveName) {
            if (m_infoForm != null) {
                SetPlotText(m_infoForm, curveName);
            }
        }

		private void InitInfoForm() {
            m_infoForm = CreateInfoForm();
		}

        protected abstract Form CreateInfoForm();
        protected abstract void SetInfoText(Form form, string info);
        protected abstract void SetPlotText(Form form, string curveName);

        internal virtual void ExecuteExtrapolation() { }
        internal virtual bool CanExtrapolate { get {return false;} }
        internal virtual bool ImplementsSubtract { get { return false; } }
        internal virtual bool CanSubtract { get { return false; } }

        internal virtual void ExecuteSubtraction() { }

        /// <summary>
        /// Exponent of the leading digit after rounding to one significant digit. Example: 0.096
        /// gives floor(log10) = -2 and scaled digit 9.6, which rounds up to 0.1, so the result is
        /// -1; 0.094 stays at -2.
        /// </summary>
        protected int GetSingleDigitMSDOffset(double val) {
            double absVal = Math.Abs(val);
            int magnitude = (int)Math.Floor(Math.Log10(absVal));
            double s = absVal/Math.Pow(10,magnitude);
            if (s >= 9.5) return magnitude+1;
            else return magnitude;
        }

        /// <summary>
        /// Returns the number of significant digits to use for display or output
        /// </summary>
        protected IntEx CalculateNumSignificantDigits(InteractiveFitResults.ParameterResults pr) {
            // Digits run from the value's leading digit down to the error's rounded one. Example:
            // value 12.345 (magnitude 1) and error 0.096 (offset -1) give 1 + 1 - (-1) = 3, so
            // 12.3; results are clamped to 1..10.
            if (!pr.Value.Valid || !pr.Error.Valid) return IntEx.Undefined;
            int valMagnitude = (int)Math.Floor(Math.Log10(Math.Abs(pr.Value.Value)));
            int errMSDOffset = GetSingleDigitMSDOffset(pr.Error.Value);
            int result = valMagnitude + 1 - errMSDOffset;
            int v = IntUtilities.clamp(result, 1, 10);
            return (IntEx)v;
        }

		abstract protected Unit GetFunctionUnit();

        /// <summary>
        /// One '0' per significant digit, e.g. 3 digits gives "000"; an undefined count falls back
        /// to "000###".
        /// </summary>
        protected string GetBaseFormat(InteractiveFitResults.ParameterResults pr) {
            IntEx numDigits = CalculateNumSignificantDigits(pr);
            if (!numDigits.Valid) {
                return "000###";
            }
            char[] chars = new char[numDigits.Value];
            for (int highestNonzeroDigit = 0; highestNonzeroDigit < chars.Length; ++highestNonzeroDigit) {
                chars[highestNonzeroDigit] = '0';
            }
            return new string(chars);
        }

        protected IPlotContainer PlotContainer {
            get {
                return this.m_plotContainer;
            }
        }

        protected XYCurve FitXyCurve {
            get {
                return this.m_fitXyCurve;
            }
        }

        abstract protected void StartFitting();

        /// <summary>
        /// Shared by both entry paths once a curve is known; it does not show the info form itself.
        /// </summary>
        private void StartOperating() {
            SetPlotText(this.m_fitXyCurve.getName());
            StartFitting();
        }

        /// <summary>
        /// Parts of other types and curves without a data array are skipped; null comes back for a
        /// null array, no usable curve, or more than one.
        /// </summary>
        XYCurve ExtractCurve(PlotPart[] plotParts) {
            if (plotParts == null) return null;
            XYCurve result = null;
            for (int i = 0; i < plotParts.Length; i++) {
                XYCurve xyCurve = plotParts[i] as XYCurve;
                if (xyCurve != null && xyCurve.getPlotDataArray() != null) {
                    if (result != null) return null; // Must be exactly one curve
                    result = xyCurve;
                }
            }
            return result;
        }

        /// <summary>
        /// The selector becomes the only interactor: hovering previews curve names and clicking
        /// picks the curve.
        /// </summary>
        void SelectCurve() {
            this.SetInfoText(this.m_infoForm, "Select curve to fit");

            PlotPartSelector plotPartSelector = new PlotPartSelector(this.m_plotContainer);

            plotPartSelector.PlotPartsSelected += new PlotPartsEventHandler(this.selector_PlotPartsSelected);
            plotPartSelector.PlotPartsHovered += new PlotPartsEventHandler(this.selector_PlotPartsHovered);

            this.m_plotContainer.SetInteractors(new IPlotInteractor[] { plotPartSelector });

            ShowInfoForm();
        }

        public virtual void onEnterMode(IUIMode previousMode) {
            this.m_plotContainer.PlotInteractorManager.EradicatePosterityCurve();
            // Re-entering this same mode clears the selection, so the user picks a curve afresh.
            if (previousMode == this) {
                this.m_plotContainer.setSelectedPlotParts (null);
            }

            InitInfoForm();

            m_control.Focus();
            m_control.GotFocus += new System.EventHandler(control_GotFocus);
            m_control.LostFocus += new System.EventHandler(control_LostFocus);

            // Set after Focus() and the handler hookup, standing for the focus the control has
            // just been given.
            m_numFocii = 1;
            PlotPart[] selectedPlotParts = m_plotContainer.getSelectedPlotParts();

            if (selectedPlotParts != null) {
                this.m_fitXyCurve = ExtractCurve(selectedPlotParts);
                if (this.m_fitXyCurve != null) {
                    StartOperating();
                    return;
                }
            }
            SelectCurve();
        }

        public bool canChangeMode() { 
            return true;
        }
        public virtual void onLeaveMode(IUIMode newMode) {
            m_control.GotFocus -= new System.EventHandler(control_GotFocus);
            m_control.LostFocus -= new System.EventHandler(control_LostFocus);

            m_plotContainer.PlotInteractorManager.EradicatePosterityCurve();

            if (m_plotContainer != null) {
                m_plotContainer.SetInteractors(null);
            }


            CloseInfoForm();
            
            m_fitXyCurve = null;
        }

        abstract protected string Category { get ; }

        public void OnSelected(UICommand cmd)
        {
            PlotCalculationsManager.ModeWasSelected(Category, this, cmd);
        }

        #region Focus Retainer
        /// <summary>
        /// Keeps the mode alive while it exists: construction raises the focus count and the first
        /// Dispose lowers it once. If the plot is inactive at dispose time, the info form closes at
        /// once rather than waiting for the idle check.
        /// </summary>
        protected class FocusRetainer  : IDisposable {
            bool m_isDisposed;
            readonly InteractiveCurveBaseMode m_owner;
            internal FocusRetainer(InteractiveCurveBaseMode owner) {
                this.m_owner = owner;
                owner.m_numFocii ++;
            }
            public void Dispose() {
                if (!m_isDisposed) {
                    m_isDisposed = true;
                    m_owner.m_numFocii --;
                    Plot plot = m_owner.m_plotContainer.getPlot();
                    bool active = plot.Active;
                    if (!active) {   
                        m_owner.CloseInfoForm();
                    }
                }
            }
        }
        protected FocusRetainer RetainFocus() {
            return new FocusRetainer(this);
        }
        #endregion

        private void control_GotFocus(object sender, EventArgs e) {
            m_numFocii++;
        }

        private void control_LostFocus(object sender, System.EventArgs e) {
            m_numFocii--;
        }

        private void Application_Idle(object sender, EventArgs e) {
            // The current-mode check stops a mode that was already switched away from being left a
            // second time.
            if (m_numFocii <= 0 && m_plotContainer.getCurrentMode() == this  ) {
                this.m_plotContainer.leaveMode();
            }
        }

        private void selector_PlotPartsSelected(object source, PlotPartsEventArgs e) {
            this.m_fitXyCurve = ExtractCurve(e.PlotParts);
            if (this.m_fitXyCurve != null) {
                StartOperating();
            }
        }

        private void selector_PlotPartsHovered(object source, PlotPartsEventArgs e) {
            // Names are previewed only until a curve is chosen, so the fitting text is not
            // overwritten.
            if (this.m_fitXyCurve == null) {
                XYCurve xyCurve = ExtractCurve(e.PlotParts);
                if (xyCurve != null) {
                    SetPlotText(xyCurve.getName());
                }
                else {
                    SetPlotText("<No plot>");
                }
            }
        }
    }
}
