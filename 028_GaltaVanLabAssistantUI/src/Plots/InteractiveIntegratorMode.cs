/*
 * Runs an interactive plot mode in which the user picks one or two curves, drags out an x range
 * with the mouse and reads the area between the picked curve and a baseline that depends on the
 * integration type. On entry the mode builds a floating info form. It then either takes the plot's
 * current selection through AddCurves or installs a part selector whose events feed AddCurves
 * until a usable set is found. StartIntegrating then swaps in an IntegralInteractor whose Listener
 * callbacks call calculateIntegral and push each result through SetIntegral into m_currentIntegral
 * and the form. The add-to-table button appends the stored integral and the range midpoint to a
 * table the user picks, and a focus counter shared by the control, the form's button and
 * FocusRetainer lets an idle handler leave the mode once nothing counted holds focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Data;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.WinInterop;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.GraphRes.Common;
using GaltaVan.GraphRes;
using System.Text;
using GaltaVan.Util;
using GaltaVan.DataSets;
using System.Reflection.Emit;




namespace GaltaVan.LabAssistant.UI.Plots {
	/// <summary>
	/// Keeps the chosen curves, baseline objects and form as instance state, so one instance serves
	/// a session from onEnterMode to onLeaveMode, which clears the curves and interactor for the
	/// next entry.
	/// </summary>
	public class InteractiveIntegratorMode : IUIMode, GaltaVan.UI.Plots.IPosterityInputInteractorMode
	{



		/// <summary>
		/// Holds one extra count in the owner's focus counter for the life of a using block, so a
		/// dialog that takes focus does not let the idle check leave the mode; the m_isDisposed
		/// flag makes sure the count is released only once.
		/// </summary>
		protected class FocusRetainer : IDisposable
		{
			readonly InteractiveIntegratorMode m_owner;
			bool m_isDisposed;

			internal FocusRetainer(InteractiveIntegratorMode owner)
			{
				m_owner = owner;
				owner.m_numFocii++;
			}

			public void Dispose()
			{
				if (!m_isDisposed)
				{
					m_isDisposed = true;
					m_owner.m_numFocii--;
					
					// After release, an inactive plot means focus went elsewhere while the block
					// ran, so the mode is left here directly if it is still current.
					Plot p = m_owner.m_plotContainer.getPlot();
					
					if (!p.Active && m_owner.m_plotContainer.getCurrentMode() == m_owner)
						m_owner.m_plotContainer.leaveMode();
				}
			}

		}


		/// <summary>
		/// Record of one integral value and the range endpoints it was taken over; NaN in integral
		/// marks a range with no valid result.
		/// </summary>
		class IntegralData
		{
			internal double integral;
			internal Point2d start;
			internal Point2d end;
			internal double timeOrigin;

			internal IntegralData(double integral, Point2d start, Point2d end)
			{
				this.integral = integral;
				this.start = new Point2d(start);
				this.end = new Point2d(end);
				timeOrigin = 0;
			}

			internal IntegralData(double integral, Point2d start, Point2d end, double timeOrigin)
			{
				this.integral = integral;
				this.start = new Point2d(start);
				this.end = new Point2d(end);
				this.timeOrigin = timeOrigin;
			}

		}


		/// <summary>
		/// Receives the interactor's range events and turns each one into a SetIntegral call,
		/// computing a value only when the baseline range is valid.
		/// </summary>
		class Listener : IIntegralListener
		{

			private InteractiveIntegratorMode owner;

			internal Listener(InteractiveIntegratorMode owner)
			{
				this.owner = owner;
			}


			/// <summary>
			/// Clears the stored integral, which also disables the add button until a new range is
			/// measured.
			/// </summary>
			public void integrationStarted(Point2d origin)
			{
				owner.m_infoForm.msgLabel.Text = "Integrating...";

				owner.SetIntegral(null, false);

			}

			/// <summary>
			/// Only acts in IntegralBaseline mode, where m_baselineIntegral exists. The range is
			/// sorted, so dragging right to left gives the same bounds (start.x 8 and end.x 2 set
			/// 2..8), and the interactor's negative curve is then refreshed or marked invalid to
			/// match. It returns true whenever there is no baseline integral.
			/// </summary>
			private bool UpdateRange(Point2d start, Point2d end)
			{
				if (owner.m_baselineIntegral != null)	// reset integration so it starts at the right place
				{
					double startX = Math.Min(start.x, end.x);
					double endX = Math.Max(start.x, end.x);

					bool validRange = owner.m_baselineIntegral.SetRange(startX, endX);
					if (validRange)
					{
						owner.integralInteractor.setNegativeCurve(owner.m_baselineIntegral);
					}
					else
						owner.integralInteractor.SetNegativeCurveInvalid();
					return validRange;
				}
				return true;
			}


			/// <summary>
			/// Called while the range is being dragged; an invalid range stores NaN, which
			/// SetIntegral blanks because display is not forced.
			/// </summary>
			public void integralChanged(Point2d start, Point2d end)
			{
				bool validRange = UpdateRange(start, end);

				double integral = double.NaN;
				if (validRange)
					integral = owner.calculateIntegral(start, end);
				owner.SetIntegral(new IntegralData(integral, start, end), false);
			}


			public void integralInvalid()
			{
				owner.SetIntegral(null, false);
			}



			public void integrationDone(Point2d start, Point2d end)
			{
				// Skips everything when the form is gone, so nothing is computed or stored once
				// CloseInfoForm has cleared it.
				if (owner.m_infoForm != null)
				{
					owner.m_infoForm.msgLabel.Text = "Integration done, mark range of new integral";

					// An invalid range gives NaN, which is still forced onto the display.
					bool validRange = UpdateRange(start, end);

					double integral = double.NaN;
					if (validRange)
						integral = owner.calculateIntegral(start, end);

					owner.SetIntegral(new IntegralData(integral, start, end), true);
				}

			}


			public void integrationCancelled()
			{
				owner.SetIntegral(null, false);
			}

		}

		private IPlotContainer m_plotContainer;
		private IntegralInteractor integralInteractor;
		private IntegrationType integrationType;

		/// <summary>
		/// Curve whose area is integrated; it also supplies the axes, units and time origin used
		/// for tables.
		/// </summary>
		private XYCurve m_positiveXYCurve;
		/// <summary>
		/// Second curve subtracted in Double mode; it stays null in the other modes.
		/// </summary>
		private XYCurve negativeXYCurve;

		/// <summary>
		/// Baseline subtracted in BaselinedSingle and Fit modes; CanUseCurve sets it for
		/// BaselinedSingle and InitIntegralInteractor sets it from the posterior curve for Fit.
		/// </summary>
		private SimpleFunction baselineFunction;
		/// <summary>
		/// Created only for IntegralBaseline; whether it is null decides whether calculateIntegral
		/// and UpdateRange use it.
		/// </summary>
		private BaselineIntegralPlotDataArray m_baselineIntegral;

		/// <summary>
		/// Product of the curve's y and x units, or null when either unit is missing, in which case
		/// the integral is printed without a unit.
		/// </summary>
		private Unit integralUnit;

		private Control m_control;

		private InteractiveIntegrateForm m_infoForm;
		private bool m_infoFormShown;

		/// <summary>
		/// Counts focus holders among the plot control, the form's Add button and live
		/// FocusRetainers; the idle handler leaves the mode when the count drops to zero or below.
		/// </summary>
		private int m_numFocii;
		/// <summary>
		/// Posterior curve this mode added to the plot on entry; onLeaveMode removes it again.
		/// </summary>
		private XYCurve m_addedPosteriorCurve;

		/// <summary>
		/// A single counter reused by every calculateIntegral call, with beginCount and endCount
		/// bracketing each use.
		/// </summary>
		private IntegralIntervalCounter intervalCounter = new IntegralIntervalCounter(true);

		public InteractiveIntegratorMode(IPlotContainer plotContainer, Control control, IntegrationType integrationType)
		{
			m_plotContainer = plotContainer;
			m_control = control;
			this.integrationType = integrationType;
		}


		/// <summary>
		/// Places the form so its right edge meets the plot area's left edge, converts that point
		/// from control to screen coordinates, then makes the form topmost and shows it without
		/// activation so keyboard focus stays on the plot. The shown flag prevents a second Idle
		/// subscription.
		/// </summary>
		void ShowIntegrateForm()
		{
			if (!m_infoFormShown && m_infoForm != null)
			{
				RectangleF partArea = m_plotContainer.getPlot().PlotPartArea;

				Point pt = new Point((int)partArea.Left - m_infoForm.Width,
					(int)partArea.Top);

				pt = m_control.PointToScreen(pt);
				m_infoForm.StartPosition = FormStartPosition.Manual;
				m_infoForm.Location = pt;

				IntPtr hWnd = m_infoForm.Handle;
				User.SetWindowPos(hWnd, User.HWND_TOPMOST, 0, 0, 0, 0,
					User.SWP_NOSIZE | User.SWP_NOMOVE | User.SWP_NOACTIVATE);

				User.ShowWindow(m_infoForm.Handle, User.SW_SHOWNOACTIVATE);
				m_infoForm.Update();
				m_infoFormShown = true;

				System.Windows.Forms.Application.Idle += new EventHandler(Application_Idle);
			}
		}

		void HideIntegrateForm()
		{
			if (m_infoFormShown)
			{
				// Removing a newly built delegate works because delegates compare equal by target
				// and method.
				System.Windows.Forms.Application.Idle -= new EventHandler(Application_Idle);

				User.ShowWindow(m_infoForm.Handle, User.SW_HIDE);
				m_infoFormShown = false;
			}
		}

		void CloseInfoForm()
		{
			if (m_infoFormShown)
			{
				System.Windows.Forms.Application.Idle -= new EventHandler(Application_Idle);

				m_infoForm.Close();
				m_infoForm = null;
				m_infoFormShown = false;
			}
		}

		/// <summary>
		/// Creates a fresh form on each mode entry, counts its Add button as a focus holder and
		/// resets the stored integral, which also disables that button.
		/// </summary>
		void InitToolForm()
		{

			m_infoForm = new InteractiveIntegrateForm();
			m_infoForm.buttonAddToTable.Click += new EventHandler(buttonAddToTable_Click);

			IncludeControlFocus(m_infoForm.buttonAddToTable);


			SetIntegral(null, false);
		}

		protected void IncludeControlFocus(Control control)
		{
			control.GotFocus += new EventHandler(control_GotFocus);
			control.LostFocus += new EventHandler(control_LostFocus);
		}

		TableValue m_lastDestinationTable = null;

		/// <summary>
		/// Does nothing without a finite stored integral. The table selector runs inside
		/// RetainFocus so its dialog taking focus does not end the mode; cancelling returns before
		/// the remembered table is updated.
		/// </summary>
		void buttonAddToTable_Click(object sender, EventArgs e)
		{

			IntegralData integral = m_currentIntegral;
			if (integral == null)
				return;

			double result = integral.integral;

			if (double.IsNaN(result))
				return;

			XYCurve curve = m_positiveXYCurve;

			TableValue destTable;
			using (RetainFocus())
			{

				destTable = AddToTableSelector.SelectTable(m_infoForm, m_lastDestinationTable,
					curve.timeOrigin
					);
				if (destTable == null)
					return;
			}

			m_lastDestinationTable = destTable;

			// The time stamp is the midpoint of the range whichever way it was dragged: start 2
			// and end 8 give (8-2)/2+2 = 5, and start 8 with end 2 also gives 5. Equal ends leave
			// it at 0.
			double intTime = 0;
			if (integral.end.x > integral.start.x)
			{
				intTime = ((integral.end.x - integral.start.x) / 2) + integral.start.x;
			}
			else if (integral.start.x > integral.end.x)
			{
				intTime = ((integral.start.x - integral.end.x) / 2) + integral.end.x;
			}

			AddIntegralToTable(destTable, result, intTime, curve.timeOrigin);
		}


		bool AddToTableAcceptor(TableValue table)
		{
			return true;
		}


		static void AddIntegralToTable(TableValue table, double integral)
		{


			TableAppender appender = new TableAppender(table);


			appender.AddColumnIfMissing("integral", "Integral", "Heat", "J");

			appender.BeginAppend();

			appender.SetEntry("integral", integral);

			appender.EndAppend();


		}

		/// <summary>
		/// Appends one row with the time and integral, creating both columns when they are absent.
		/// It records the time origin in the table's info data set only if none is stored yet, so
		/// the first origin written is kept, and then re-sorts the table.
		/// </summary>
		static void AddIntegralToTable(TableValue table, double integral, double time, double timeOrigin)
		{


			TableAppender appender = new TableAppender(table);

			appender.AddTimeColumnIfMissing("time", "time");

			appender.AddColumnIfMissing("integral", "Integral", "Heat", "J");

			appender.BeginAppend();

			appender.SetEntry("time", time);

			appender.SetEntry("integral", integral);
			appender.EndAppend();

			GaltaVan.DataSets.DataSet dataSet = table.getInfo();
			if (dataSet == null)
			{
				dataSet = table.createInfo();
			}
			if (dataSet != null)
			{
				// The write lock covers both the isDefined test and replaceValue, so the two steps
				// see the same state.
				using (dataSet.lockNonRecursive(LockType.WRITE))
				{

				if (!dataSet.isDefined("timeOrigin"))
				{
					dataSet.replaceValue(new TimeValue(timeOrigin), "timeOrigin");
				}
				}
			}

			table.SortIntegralTable();
			
		}

		static int Comparer(string s1, string s2)
		{
			double x1 = 0;
			double x2 = 0;
			double.TryParse(s1, out x1);
			double.TryParse(s2, out x2);

			if (x1 < x2)
				return -1;
			else if (x1 == x2)
				return 0;
			else
				return 1;

		}

		/// <summary>
		/// Time-typed axes always report seconds, so for a time axis the integral unit is built
		/// from "s" whatever the axis's own unit string says; other axes use their unit string.
		/// </summary>
		string GetCurveXUnit(XYCurve curve)
		{
			string curveUnit = null;

			if (curveUnit == null || curveUnit.Length == 0)
			{
				ScalarAxis axis = curve.getXAxis();
				if (axis.UnitType == AxisUnitType.Time || axis.UnitType == AxisUnitType.IntegratableTime)
				{
					return "s";
				}
				curveUnit = curve.getXAxis().getUnitStr();
			}

			return curveUnit;
		}

		string GetCurveYUnit(XYCurve curve)
		{
			string curveUnit = null;

			if (curveUnit == null || curveUnit.Length == 0)
			{
				curveUnit = curve.getYAxis().getUnitStr();
			}

			return curveUnit;
		}

		/// <summary>
		/// Clears the plot's interactors first so the curve selector stops receiving mouse input.
		/// It then builds an IntegralInteractor over the positive curve's data array, attaches the
		/// baseline that matches the integration type as its negative curve and installs it. In Fit
		/// mode without a posterior curve no negative curve is set and baselineFunction keeps its
		/// earlier value.
		/// </summary>
		void InitIntegralInteractor()
		{
			ScalarAxis xAxis = m_positiveXYCurve.getXAxis();
			ScalarAxis yAxis = m_positiveXYCurve.getYAxis();

			string xUnit = GetCurveXUnit(m_positiveXYCurve);
			string yUnit = GetCurveYUnit(m_positiveXYCurve);

			if (xUnit != null && yUnit != null)
			{
				integralUnit = Unit.MultiplyUnits(yUnit, xUnit);
			}

			m_plotContainer.SetInteractors(null);

			integralInteractor = new IntegralInteractor(m_plotContainer,
				m_positiveXYCurve.XAxisScaler, m_positiveXYCurve.YAxisScaler,
				// maybe should use GetPlotFunction() if a function, but we don't want artificial functions from data set in calculations...
				m_positiveXYCurve.getPlotDataArray(), new Listener(this));

			if (integrationType == IntegrationType.BaselinedSingle)
			{
				integralInteractor.setNegativeCurve(baselineFunction);
			}
			else if (integrationType == IntegrationType.Double)
			{
				PlotDataArray array = negativeXYCurve.getPlotDataArray();

				SimpleFunction function = negativeXYCurve.GetPlotFunction();

				if (function != null)
					integralInteractor.setNegativeCurve(function);
				else
					integralInteractor.setNegativeCurve(array);
				
			}
			else if (integrationType == IntegrationType.Fit)
			{
				if (m_addedPosteriorCurve != null)
				{
					baselineFunction = m_addedPosteriorCurve.GetPlotFunction();
					integralInteractor.setNegativeCurve(baselineFunction);
				}
			}
			else if (integrationType == IntegrationType.IntegralBaseline)
			{
				// Built from the positive curve itself; UpdateRange later narrows it to the
				// dragged range.
				m_baselineIntegral = new BaselineIntegralPlotDataArray(m_positiveXYCurve);
				m_baselineIntegral.AddReference();
				integralInteractor.setNegativeCurve(m_baselineIntegral);
			}

			m_plotContainer.SetInteractors(integralInteractor);
		}

		protected IPlotContainer PlotContainer
		{
			get { return m_plotContainer; }
		}

		/// <summary>
		/// Needs m_positiveXYCurve and the form to be set, which InitToolForm and a true result
		/// from AddCurves provide.
		/// </summary>
		void StartIntegrating()
		{
			InitIntegralInteractor();

			m_infoForm.msgLabel.Text = "Use mouse to mark integration range";

			m_infoForm.plotLabel.Text = m_positiveXYCurve.getName();

			m_infoForm.integralLabel.Visible = true;

			ShowIntegrateForm();

		}




		/// <summary>
		/// Decides whether a part may fill the positive or negative role, and refuses a curve that
		/// already holds either role. Curves with a data array are judged by integration type.
		/// Outside those branches, a part is accepted only as the negative curve in Double mode,
		/// and only if its function is integratable. In Double mode each new curve must share x and
		/// y axes with the curve already chosen.
		/// </summary>
		bool CanUseCurve(PlotPart plotPart, CurveType curveType)
		{
			if (plotPart == m_positiveXYCurve || plotPart == negativeXYCurve)
				return false;

			if (plotPart is XYCurve)
			{
				XYCurve xyCurve = (XYCurve)plotPart;

				if (xyCurve.getPlotDataArray() != null)
				{
					// BaselinedSingle accepts any data curve as positive and, as a side effect,
					// rebuilds baselineFunction from it. Hovering also calls this, but AddCurves
					// calls it again for the selected curve, so the selected curve's baseline is
					// the one used.
					if (integrationType == IntegrationType.BaselinedSingle)
					{
						if (curveType == CurveType.TwoComponentNegative)
							return false;

						PlotDataArray arr = xyCurve.getPlotDataArray();
						// Data that does not come from a table keeps the NullFunction set here.
						baselineFunction = new NullFunction();
						if (arr is TablePlotDataArray)
						{
							TablePlotDataArray tableArray = (TablePlotDataArray)arr;
							bool subtractTimeOrigin = tableArray.GetSubtractTimeOriginX();

							BaselineFunctionBase baselineFunc = new CombinedBaselineFunctions(tableArray.getTable(),
									tableArray.getYColumnName(), subtractTimeOrigin );
							// When the table array already subtracts a function from y, a
							// NullBaselineFunction replaces the combined baseline columns.
							if (tableArray.SubtractFunctionY != null)
							{
								baselineFunc = new NullBaselineFunction(tableArray.getTable(), subtractTimeOrigin);
							}
							baselineFunc.SubtractTimeOriginX = tableArray.GetSubtractTimeOriginX();
							baselineFunc.SubtractTimeOriginY = tableArray.GetSubtractTimeOriginY();
							baselineFunction = baselineFunc;

							// for now, if there are no baseline columns, create a null baseline function
							if (!baselineFunc.hasBaselineFunctions())
								baselineFunction = new NullFunction();
						}

						return true;
					}
					else if (integrationType == IntegrationType.Single)
					{
						// These modes accept a curve only for the positive role.
						if (curveType == CurveType.TwoComponentPositive)
							return true;
					}
					else if (integrationType == IntegrationType.Fit)
					{
						if (curveType == CurveType.TwoComponentPositive)
							return true;
					}
					else if (integrationType == IntegrationType.IntegralBaseline)
					{
						if (curveType == CurveType.TwoComponentPositive)
							return true;
					}
					else if (integrationType == IntegrationType.Double)
					{
						if (curveType == CurveType.TwoComponentPositive)
						{
							if (negativeXYCurve == null
								|| (negativeXYCurve.getXAxis() == xyCurve.getXAxis()
									&& negativeXYCurve.getYAxis() == xyCurve.getYAxis()))
								return true;
							return false;
						}
						else
						{
							if (m_positiveXYCurve == null
								|| (m_positiveXYCurve.getXAxis() == xyCurve.getXAxis()
									&& m_positiveXYCurve.getYAxis() == xyCurve.getYAxis()))
								return true;
							return false;
						}
					}
				}

				if (xyCurve.GetPlotFunction() != null)
				{
					SimpleFunction simpleFunc = xyCurve.GetPlotFunction();
					if (simpleFunc is IIntegratableFunction && integrationType == IntegrationType.Double
						&& curveType == CurveType.TwoComponentNegative)
					{
						if (m_positiveXYCurve == null
								|| (m_positiveXYCurve.getXAxis() == xyCurve.getXAxis()
									&& m_positiveXYCurve.getYAxis() == xyCurve.getYAxis()))
							return true;
						return false;
					}
				}

			}


			return false;
		}

		/// <summary>
		/// Fills the positive role first and, in Double mode only, the negative role, taking the
		/// parts in order, and returns true once every needed role is filled. A part arriving after
		/// the set is complete clears both roles and returns false, so selecting two parts in
		/// Single mode starts over. If Double mode ends the loop with only a positive curve, it
		/// returns false but keeps that curve, and SelectCurve then asks for the negative one.
		/// </summary>
		bool AddCurves(PlotPart[] plotParts)
		{
			if (plotParts == null)
				return false;

			for (int i = 0; i < plotParts.Length; i++)
			{
				if (m_positiveXYCurve != null)
				{
					if (integrationType != IntegrationType.Double || negativeXYCurve != null)
					{
						m_positiveXYCurve = null;
						negativeXYCurve = null;
						return false;
					}
				}

				PlotPart plotPart = plotParts[i];

				if (m_positiveXYCurve == null)
				{
					if (CanUseCurve(plotPart, CurveType.TwoComponentPositive))
					{
						m_positiveXYCurve = (XYCurve)plotPart;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (CanUseCurve(plotPart, CurveType.TwoComponentNegative))
					{
						negativeXYCurve = (XYCurve)plotPart;
					}
					else
					{
						return false;
					}
				}
			}

			if (m_positiveXYCurve != null)
			{
				if (integrationType != IntegrationType.Double || negativeXYCurve != null)
				{
					return true;
				}
			}

			// there were no new curve(s) selected, so do nothing (still select curve again afterwards)
			return false;
		}


		/// <summary>
		/// Gives the height of the straight line through the two points at x: for (0,2) and (4,6)
		/// the slope is 1, so x = 1 gives 3.
		/// </summary>
		static double calculateIntersectionY(Point2d startPt, Point2d endPt, double x)
		{
			double slope = (endPt.y - startPt.y) / (endPt.x - startPt.x);
			return startPt.y + slope * (x - startPt.x);
		}

		/// <summary>
		/// Integrates the positive curve over each sub-interval that intervalCounter produces
		/// inside the dragged range and subtracts the type's baseline over the same sub-interval.
		/// The data arrays stay locked for the whole computation and are unlocked in finally on
		/// every return path. A missing column, a CalculationFailedException or a Fit baseline that
		/// cannot be integrated gives 0; a curve without a data array gives NaN.
		/// </summary>
		double calculateIntegral(Point2d start, Point2d end)
		{
			PlotDataArray plotArray = m_positiveXYCurve.getPlotDataArray();

			if (plotArray == null)
				return double.NaN;

			PlotDataArray negativeArray = null;

			try
			{

			plotArray.Lock();

			PlotDataType[] types = plotArray.getDataTypes();
			IDoubleVector vector = null;
			IDoubleVector time = null;

			IBoolVector plotArrayConnects = new PlotDataConnectVector(plotArray);


			IDoubleVector negVector = null;
			IDoubleVector negTime = null;
			IBoolVector negConnects = null;
			SimpleFunction negativeFunction = null;


			// The first X column goes into vector and the first Y column into time; these two
			// vectors feed every DoubleVectorIntegrator call for the positive curve.
			for (int i = 0; i < types.Length; i++)
			{
				if (types[i] == PlotDataType.X)
				{
					if (vector == null)
						vector = new PlotDataDoubleVector(plotArray, i);
				}
				else if (types[i] == PlotDataType.Y)
				{
					if (time == null)
						time = new PlotDataDoubleVector(plotArray, i);
				}
			}


			if (vector == null || time == null)
				return 0;

			if (negativeXYCurve != null)
			{
				negativeArray = negativeXYCurve.getPlotDataArray();

				if (negativeArray != null)
				{
					negativeArray.Lock();

					negConnects = new PlotDataConnectVector(negativeArray);

					for (int i = 0; i < types.Length; i++)
					{
						if (types[i] == PlotDataType.X)
						{
							if (negVector == null)
								negVector = new PlotDataDoubleVector(negativeArray, i);
						}
						else if (types[i] == PlotDataType.Y)
						{
							if (negTime == null)
								negTime = new PlotDataDoubleVector(negativeArray, i);
						}
					}

					if (negVector == null || negTime == null)
						return 0;
				}
				else
				{
					// A negative curve with no data array is integrated through its plot function
					// instead.
					negativeFunction = negativeXYCurve.GetPlotFunction();

				}


			}

			// In IntegralBaseline mode the baseline is column index 1 of m_baselineIntegral,
			// integrated against the positive curve's X vector.
			if (m_baselineIntegral != null)
			{
				negVector = vector;
				negTime = new PlotDataDoubleVector(m_baselineIntegral, 1);
			}


			// After endCount the counter reports the sub-intervals to sum; Single and
			// IntegralBaseline add the whole sorted range as one interval.
			intervalCounter.beginCount(start.x, end.x);


			// if integration is single, we have to find slope of line connecting start and end...


			intervalCounter.addCurve(vector, false, null, plotArrayConnects, true);

			switch (integrationType)
			{
				case IntegrationType.BaselinedSingle:
					intervalCounter.addCurve(baselineFunction, true);
					break;
				case IntegrationType.Double:
					if (negVector != null)
					{
						intervalCounter.addCurve(negVector, true, null, negConnects, true);
					}
					else if (negativeFunction != null)
					{
						intervalCounter.addCurve(negativeFunction, true);
					}
					break;
				case IntegrationType.Single:
					intervalCounter.addInterval(Math.Min(start.x, end.x), Math.Max(start.x, end.x), true);
					break;
				case IntegrationType.IntegralBaseline:
					intervalCounter.addInterval(Math.Min(start.x, end.x), Math.Max(start.x, end.x), true);
					break;
				case IntegrationType.Fit:
					if (baselineFunction != null)	// is null if no fit function to integrate
						intervalCounter.addCurve(baselineFunction, true);
					break;
			}


			intervalCounter.endCount();

			double result = 0;
			for (int i = 0; i < intervalCounter.getNumIntervals(); i++)
			{
				double intStart = intervalCounter.getIntervalStart(i);
				double intEnd = intervalCounter.getIntervalEnd(i);

				result +=
					DoubleVectorIntegrator.integrate(intStart, intEnd,
					vector, time, true, true);

				switch (integrationType)
				{
					case IntegrationType.Single:
						{
							double startInt = calculateIntersectionY(start, end, intStart);
							double endInt = calculateIntersectionY(start, end, intEnd);

							// Subtracts the trapezoid under the straight line from start to end
							// over this sub-interval: with start (0,1), end (10,3) and one
							// interval 0..10 it removes (1+3)*10/2 = 20.
							result -= (startInt + endInt) * (intEnd - intStart) / 2;
							break;
						}
					case IntegrationType.BaselinedSingle:
						{
							result -= ((IIntegratableFunction)baselineFunction).integrate(intStart, intEnd, true);
							break;
						}
					case IntegrationType.Double:
						{

							if (negVector != null)
							{
								result -=
								DoubleVectorIntegrator.integrate(intStart, intEnd,
									negVector, negTime, true, true);
							}
							else if (negativeFunction != null)
							{
								result -= ((IIntegratableFunction)negativeFunction).integrate(intStart, intEnd, true);
							}

							break;
						}
					case IntegrationType.IntegralBaseline:
						{
							result -=
								DoubleVectorIntegrator.integrate(intStart, intEnd,
								negVector, negTime, true, true);
							break;
						}
					case IntegrationType.Fit:
						{
							// A Fit baseline that cannot be integrated aborts with 0 rather than
							// return a partial sum.
							IIntegratableFunction integratableFunction = baselineFunction as IIntegratableFunction;

							if (integratableFunction != null)
							{
								result -= integratableFunction.integrate(intStart, intEnd, true);
							}
							else
							{
								return 0;
							}
							break;
						}
				}

			}


			return result;

			}
			catch (CalculationFailedException)
			{
			}
			finally
			{
			if (plotArray != null)
				plotArray.Unlock();

			if (negativeArray != null)
				negativeArray.Unlock();
			}

			// Reached only after a CalculationFailedException, because every other path returns
			// inside the try.
			return 0;
		}

		/// <summary>
		/// With a known unit, the value is formatted and followed by the unit's RTF symbol; without
		/// one, a different format is used and no unit is appended.
		/// </summary>
		void appendIntegralText(IntegralData data, StringBuilder buff)
		{
			if (integralUnit != null)
			{
				NumberConvert.DoubleToString(data.integral, "00000. p", buff);
				buff.Append(integralUnit.GetRtfSymbolString(false));
			}
			else
			{
				NumberConvert.DoubleToString(data.integral, "00000e", buff);
			}
		}

		string createIntegralText(IntegralData data)
		{
			StringBuilder sb = new StringBuilder();

			appendIntegralText(data, sb);

			return sb.ToString();
		}

		private IntegralData m_currentIntegral;

		/// <summary>
		/// Stores the value even when the form is gone, so the Add button always reads the latest
		/// range. A NaN integral always disables the button; its text is shown only when
		/// forceDisplay is set, as integrationDone does, and otherwise the label is blanked.
		/// </summary>
		void SetIntegral(IntegralData data, bool forceDisplay)
		{
			m_currentIntegral = data;

			if (m_infoForm == null)
				return;

			if (data == null)
			{
				m_infoForm.integralLabel.Text = "";
				m_infoForm.buttonAddToTable.Enabled = false;
			}
			else
			{
                m_infoForm.buttonAddToTable.Enabled = !double.IsNaN(data.integral);

                if (double.IsNaN(data.integral) && !forceDisplay)
                {
                    m_infoForm.integralLabel.Text = "";
                    return;
                }

				string text = createIntegralText(data);
				m_infoForm.integralLabel.Text = text;
			}
		}

		/// <summary>
		/// Hides the integral and installs a PlotPartSelector in place of any interactor. One-curve
		/// modes ask for a curve; Double asks for the positive curve first and for the negative one
		/// once the positive is held. The selector's events call AddCurves again, so this method
		/// and StartIntegrating alternate until a complete set is chosen.
		/// </summary>
		void SelectCurve()
		{
			if (integrationType == IntegrationType.Single || integrationType == IntegrationType.BaselinedSingle
				|| integrationType == IntegrationType.Fit
				|| integrationType == IntegrationType.IntegralBaseline)
				m_infoForm.msgLabel.Text = "Select curve to integrate";
			else
			{
				if (m_positiveXYCurve == null)
					m_infoForm.msgLabel.Text = "Select positive curve of integration";
				else
					m_infoForm.msgLabel.Text = "Select negative curve of integration";
			}

			m_infoForm.integralLabel.Visible = false;


			PlotPartSelector selector = new PlotPartSelector(m_plotContainer);
			selector.PlotPartsSelected += new PlotPartsEventHandler(selector_PlotPartsSelected);
      selector.PlotPartsHovered += new PlotPartsEventHandler(selector_PlotPartsHovered);

			m_plotContainer.SetInteractors(selector);

			ShowIntegrateForm();

		}
		
		/// <summary>
		/// Re-entering the same mode clears the selection so earlier parts are not reused. Double
		/// and Fit add a posterior input curve to the plot, and the other types remove any existing
		/// one. The focus counter is reset to 1 for the plot control, and the current selection is
		/// tried before falling back to interactive selection.
		/// </summary>
		public void onEnterMode(IUIMode previousMode)
		{
			if (previousMode == this)
				m_plotContainer.setSelectedPlotParts(null);

			if (integrationType == IntegrationType.Double || integrationType == IntegrationType.Fit)
			{
				// create a posterity input curve and remember it if it gets removed when we select a new curve
				XYCurve posteriorCurve = m_plotContainer.PlotInteractorManager.CreatePosteriorCurve();
				if (posteriorCurve != null)
				{
					m_plotContainer.getPlot().addPlotPart(posteriorCurve);
				}
				m_addedPosteriorCurve = posteriorCurve;

				m_plotContainer.Redraw();
			}
			else
			{
				m_plotContainer.PlotInteractorManager.EradicatePosterityCurve();
				m_addedPosteriorCurve = null;
			}


			InitToolForm();

			m_control.Focus();
			m_control.GotFocus += new EventHandler(control_GotFocus);
			m_control.LostFocus += new EventHandler(control_LostFocus);

			m_numFocii = 1;

			PlotPart[] selected = m_plotContainer.getSelectedPlotParts();
			if (selected != null)
			{
				if (AddCurves(selected))
					StartIntegrating();
				else
					SelectCurve();
			}
			else
				SelectCurve();

		}

		/// <summary>
		/// Always allows a change while this mode is current. Otherwise Fit is allowed only when a
		/// posterior curve already exists or the current mode would produce one; the other types
		/// are always allowed.
		/// </summary>
		public bool canChangeMode()
		{



			if (m_plotContainer.getCurrentMode() == this)
				return true;

			if (integrationType == IntegrationType.Fit)
			{
				if (m_plotContainer.PlotInteractorManager.HasPosteriorCurve)
					return true;

				IUIMode newMode = m_plotContainer.getCurrentMode();
				if (newMode is IPosterityOutputMode)
				{
					IPosterityOutputMode posteriorOutputMode = (IPosterityOutputMode)newMode;
					if (posteriorOutputMode.WouldProducePosterity)
						return true;
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Removes the posterior curve added on entry and, if there was one, tells the manager to
		/// keep its posterity curve. The curves are cleared so the next entry starts from an empty
		/// selection, and the interactor is stopped only after it has been detached from the
		/// container.
		/// </summary>
		public void onLeaveMode(IUIMode newMode)
		{

			bool addedPosteriorCurve = false;
			if (m_addedPosteriorCurve != null)
			{
				m_plotContainer.getPlot().removePlotPart(m_addedPosteriorCurve);
				m_addedPosteriorCurve = null;
				m_plotContainer.Redraw();

				// If Integrate finishes normally because it has found a posterior curve to use then
				// keep the posterior curve we added ourselves.
				addedPosteriorCurve = true;
			}

			if (m_plotContainer != null)
			{
				if (addedPosteriorCurve)
					m_plotContainer.PlotInteractorManager.KeepPosterityCurve();
			}

			m_control.GotFocus -= new EventHandler(control_GotFocus);
			m_control.LostFocus -= new EventHandler(control_LostFocus);


			if (m_plotContainer != null)
				m_plotContainer.SetInteractors(null);

			CloseInfoForm();
			m_positiveXYCurve = null;
			negativeXYCurve = null;

			if (integralInteractor != null)
			{
				integralInteractor.Stop();
				integralInteractor = null;
			}

			if (m_plotContainer != null)
			{
				if (addedPosteriorCurve)
					m_plotContainer.PlotInteractorManager.KeepPosterityCurve();
			}
		}

		/// <summary>
		/// Fit mode is not registered with PlotCalculationsManager; every other type is registered
		/// under the name "integrate".
		/// </summary>
		public void OnSelected(UICommand cmd)
		{
			if (integrationType == IntegrationType.Fit)
				return;

			PlotCalculationsManager.ModeWasSelected("integrate", this, cmd);
		}

		public bool RequiresPosterity
		{
			get
			{
				return integrationType == IntegrationType.Fit;
			}
		}




		/// <summary>
		/// The plot control and the form's Add button both feed this counter.
		/// </summary>
		void control_GotFocus(object sender, EventArgs e)
		{
			m_numFocii++;
		}

		void control_LostFocus(object sender, EventArgs e)
		{
			m_numFocii--;
		}

		protected FocusRetainer RetainFocus()
		{
			return new FocusRetainer(this);
		}



		/// <summary>
		/// Runs on every idle pass while the form is shown; once no focus holder remains and this
		/// mode is still current, the mode is left.
		/// </summary>
		private void Application_Idle(object sender, EventArgs e)
		{
			if (m_numFocii <= 0 && m_plotContainer.getCurrentMode() == this)
				m_plotContainer.leaveMode();
		}


		/// <summary>
		/// Each selection either completes the curve set and starts integrating, or re-arms the
		/// selector with a prompt for what is still missing.
		/// </summary>
		private void selector_PlotPartsSelected(object source, PlotPartsEventArgs e)
		{


			if (AddCurves(e.PlotParts))
				StartIntegrating();
			else
				SelectCurve();


		}

		/// <summary>
		/// Shows the name of a single hovered part only when it could fill the role still open, and
		/// "&lt;No plot&gt;" otherwise; hovering over several parts always shows "&lt;No plot&gt;".
		/// </summary>
		private void selector_PlotPartsHovered(object source, PlotPartsEventArgs e)
		{
			XYCurve curveToUse = null;

			if (e.PlotParts.Length == 1)
			{
				if (CanUseCurve(e.PlotParts[0],
					m_positiveXYCurve == null ? CurveType.TwoComponentPositive : CurveType.TwoComponentNegative))
				{
					curveToUse = (XYCurve)e.PlotParts[0];
				}
			}

			if (curveToUse != null)
			{
				m_infoForm.plotLabel.Text = curveToUse.getName();
			}
			else
			{
				m_infoForm.plotLabel.Text = "<No plot>";
			}

		}
   
	}
}
