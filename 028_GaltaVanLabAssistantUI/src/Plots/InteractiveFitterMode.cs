/*
 * Base for plot modes in which the user marks a range on a curve and a subclass-supplied
 * interactor fits a function to it, with results shown in an InteractiveFitForm. StartFitting
 * creates the interactor, wires its start, change and finish events to the form, and installs it
 * as the plot container's only interactor. The events then push fit results into the form, which
 * formats each parameter through CreateParameterResult. fitInteractor is null until StartFitting
 * and again after onLeaveMode stops it; in that state the extrapolation and subtraction members
 * report false or return early.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Text;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.AnalysisCore;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Base mode for interactive curve fitting.
	/// </summary>
	public abstract class InteractiveFitterMode : InteractiveCurveBaseMode, IPosterityOutputMode
	{
        /// <summary>
        /// RTF paragraph prefix that sets a right-aligned tab stop at 1250 twips and a left one at
        /// 1270. The value then lines up right-aligned after the name, and the error follows just
        /// past it.
        /// </summary>
        private const string ParameterLineStart = "\\tqr\\tx1250\\tx1270 ";
        private const string AbsTimeParameterLineStart = "\\tqr\\tx1400\\tx1420 ";

        private InteractiveFitInteractor fitInteractor;

        /// <summary>
        /// Function used for fitting
        /// </summary>
        protected abstract InteractiveFitInteractor CreateFitInteractor();

        /// <summary>
        /// String representation of fit function
        /// </summary>
        protected abstract RichTextString GetFunctionString();
        
        /// <summary>
        /// Fit parameters of this mode
        /// </summary>
        protected abstract InteractiveFitParameter[] GetFitParameters(XYCurve fitXyCurve );

		public InteractiveFitterMode(IPlotContainer plotContainer, Control control)
			: base(plotContainer, control)
		{
		}

        /// <summary>
        /// Casting a null InfoForm yields null, which is why each caller checks FitForm before
        /// using it.
        /// </summary>
        private InteractiveFitForm FitForm
        {
            get { return ( InteractiveFitForm ) InfoForm; }
        }

        /// <summary>
        /// The form gets the function text and the parameter rows for the current curve before it
        /// is returned.
        /// </summary>
        protected override Form CreateInfoForm()
        {
            InteractiveFitForm fitForm = new InteractiveFitForm(this);
            fitForm.SetFunctionString(GetFunctionString());
            fitForm.SetFitParameters(GetFitParameters(FitXyCurve));

            IncludeControlFocus(fitForm.ExtrapolationButton);
            IncludeControlFocus(fitForm.AddToTableButton);
            IncludeControlFocus(fitForm.SubtractionButton);

            return fitForm;
        }

        protected override void SetInfoText(Form form, string info)
        {
            InteractiveFitForm fitForm = ( InteractiveFitForm ) form;
            fitForm.msgLabel.Text = info;
        }

        protected override void SetPlotText(Form form, string curveName)
        {
            InteractiveFitForm fitForm = ( InteractiveFitForm ) form;
            fitForm.plotLabel.Text = curveName;
        }

        /// <summary>
        /// A fresh interactor is made on each call. Its handlers are attached before SetInteractors
        /// installs it, and the install replaces whatever interactors the container had.
        /// </summary>
        private void InitFitInteractor()
        {
            fitInteractor = CreateFitInteractor();
            fitInteractor.FitStarted += new EventHandler(fitInteractor_FitStarted);
            fitInteractor.FitChanged += new InteractiveFitEventHandler(fitInteractor_FitChanged);
            fitInteractor.FitFinished += new InteractiveFitEventHandler(fitInteractor_FitFinished);
            PlotContainer.SetInteractors(new IPlotInteractor[] { fitInteractor });
        }

        /// <summary>
        /// Builds one RTF line: prefix, parameter name, a tab, the value, a tab, then '±' and the
        /// error if present, then the unit if known. With null results or an invalid value, only
        /// the name and the two tabs are written. For example, name C, value 1.23, error 0.05 and
        /// unit string " mV" give the prefix followed by "C:  \tab 1.23\tab ±0.05 mV".
        /// </summary>
        internal string CreateParameterResult(InteractiveFitResults results, InteractiveFitParameter fitParameter, bool includeErrors, bool includeRtfHeader )
        {
            StringBuilder sb = new StringBuilder();

            string paramLineStart = ParameterLineStart;

            // Starts empty rather than null because it is always appended, and its length later
            // decides whether a prefixed value was produced.
            string resultValueStr = "";
            string resultErrorStr = null;
            string unitStr = null;

            if (results != null)
            {
                InteractiveFitResults.ParameterResults parameterResults = results.Parameters[fitParameter.Id];

                if (parameterResults.Value.Valid)
                {
                    switch (fitParameter.UnitType)
                    {
                        case AxisUnitType.Scalar:
                        case AxisUnitType.TimeInterval:
                            // Find an approperiate prefix for the unit
                            Unit unit = fitParameter.Unit;
                            if (unit != null)
                            {
                                // When a prefix is found, value and error are both multiplied by
                                // its multiplier so they read in the prefixed unit. When
                                // CalcPrefix reports ERROR, the bare unit symbol is used and the
                                // value falls through to exponent form.
                                Prefix resultResultPrefix = Prefix.CalcPrefix(parameterResults.Value.Value, unit);

                                if (resultResultPrefix != Prefix.ERROR)
                                {
                                    // Use the prefix to convert value and error
                                    string formatStr = GetBaseFormat(parameterResults) + ".";
                                    resultValueStr = NumberConvert.DoubleToString(parameterResults.Value.Value * Prefix.getMultiplier(resultResultPrefix), formatStr);
                                    if (parameterResults.Error.Valid)
                                        resultErrorStr = NumberConvert.DoubleToString(parameterResults.Error.Value * Prefix.GetMultiplier(resultResultPrefix), "0#.");

                                    unitStr = " " + Prefix.GetStr(resultResultPrefix) + unit.GetRtfSymbolString(false);

                                }
                                else
                                    unitStr = unit.GetRtfSymbolString(true);
                            }
                            // Reached with an empty value when there is no unit or no usable
                            // prefix; value and error are then written in exponent notation
                            // without scaling.
                            if (resultValueStr.Length == 0)
                            {
                                // Use exponentials for larger/smaller numbers
                                string formatStr = GetBaseFormat(parameterResults) + "e";
                                resultValueStr = NumberConvert.DoubleToString(parameterResults.Value.Value, formatStr);

                                if (parameterResults.Error.Valid)
                                {
                                    resultErrorStr = NumberConvert.DoubleToString(parameterResults.Error.Value, "0#e");
                                }
                            }
                            break;
                        case AxisUnitType.AbsTime:
                            // The value is taken as an absolute time and shown as its distance in
                            // the past from now. The error uses a d/h/m/s pattern, and no unit is
                            // appended.
                            AbsTime resultOrigin = AbsTime.FromDouble(parameterResults.Value.Value);
                            TimeConvert.GenerateDateDiffStr(DateTime.Now, resultOrigin.ToDateTime(), DateTimeFormat.Standard, TimeBase.Past, ref resultValueStr);

                            if (parameterResults.Error.Valid)
                            {
                                resultErrorStr = NumberConvert.DoubleToString(parameterResults.Error.Value, "#d #h #m #s");
                            }
                            break;
                    }
                }

            }

            sb.Append(paramLineStart);
            sb.Append(fitParameter.Name.Rtf);

            sb.Append(":  \\tab ");
            sb.Append(resultValueStr);
            sb.Append("\\tab ");
            if (resultErrorStr != null)
            {
                sb.Append("±");
                sb.Append(resultErrorStr);
            }

            if (unitStr != null)
                sb.Append(unitStr);

            return sb.ToString();
        }

        internal override void ExecuteExtrapolation()
        {
            // Does nothing unless an interactor exists and can extrapolate; after extrapolating,
            // the mode is left.
            if (!CanExtrapolate)
                return;

            fitInteractor.ExecuteExtrapolation();

            PlotContainer.leaveMode();
        }

        internal override bool CanExtrapolate
        {
            get
            {
                if (fitInteractor == null)
                    return false;

                return fitInteractor.CanExtrapolate();
            }
        }

        internal override bool CanSubtract
        {
            get
            {
                if (fitInteractor == null)
                    return false;

                return fitInteractor.CanSubtract;
            }
        }

        /// <summary>
        /// Guarded by CanSubtract.
        /// </summary>
        internal override void ExecuteSubtraction()
        {
            if (!CanSubtract)
                return;

            // Focus retention covers only the subtraction call, which gets the info form as its
            // owner window. The retainer is disposed before the mode is left.
            using (InteractiveCurveBaseMode.FocusRetainer focusRetainer = RetainFocus())
            {
                IWin32Window owner = InfoForm;
                fitInteractor.ExecuteSubtraction(owner);
            }

            PlotContainer.leaveMode();
        }

        public bool WouldProducePosterity
        {
            // True exactly when extrapolation is possible at this moment.
            get { return CanExtrapolate; }
        }

        protected override void StartFitting()
        {
            // The interactor must exist before the form is shown so that its events reach the
            // form. A form that already exists gets its parameter rows rebuilt for the current
            // FitXyCurve.
            InitFitInteractor();
            SetInfoText("Use mouse to mark fit range");

            InteractiveFitForm form = FitForm;
            if (form != null)
                form.SetFitParameters(GetFitParameters(FitXyCurve));

            ShowInfoForm();
        }


        public override void onLeaveMode(IUIMode newMode)
        {
            
            // Extrapolation runs before base.onLeaveMode and before the interactor is stopped, so
            // a next mode that requires posterity gets the current fit. Stopping and clearing the
            // interactor afterwards makes CanExtrapolate and CanSubtract false.
            if (fitInteractor != null && newMode is IPosterityInputInteractorMode)
            {
                IPosterityInputInteractorMode inputMode = (IPosterityInputInteractorMode)newMode;
                if (inputMode.RequiresPosterity)
                    fitInteractor.ExecuteExtrapolation();
            }

            base.onLeaveMode(newMode);
            if (fitInteractor != null)
            {
                fitInteractor.Stop();
                fitInteractor = null;
            }
        }

        private void fitInteractor_FitStarted(object source, EventArgs e)
        {
            if (FitForm != null)
            {
                SetInfoText("Fitting...");
                // Clearing the results at fit start keeps the previous fit's values off the form
                // while the new fit runs.
                FitForm.SetFitResults(null);
            }
        }

        private void fitInteractor_FitChanged(object source, InteractiveFitEventArgs e)
        {
            if (FitForm != null)
                FitForm.SetFitResults(e.Results);
        }

        private void fitInteractor_FitFinished(object source, InteractiveFitEventArgs e)
        {
            if (FitForm != null)
            {
                SetInfoText("Fit done, mark range of new fit");
                // The final results replace the displayed ones, along with a prompt to mark the
                // next range.
                FitForm.SetFitResults(e.Results);
            }
        }
	}
}
