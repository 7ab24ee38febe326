/*
 * Edits the offset C, slope k and coordinate origin x0 of a line-offset calculator, whose label
 * reads f(x) = s(x) - C - k·(x - x0). The constructor reads units from the table's key columns. It
 * clones the table into a preview and builds a plotter showing the source, the preview and, when
 * applicable, the output. Edit, radio and coordinate changes all go through UISettingWasModified,
 * which marks the control modified, revalidates, rewrites the preview's evaluator data and
 * redraws. Only ApplyProperties writes to the real evaluator data. OnShow and OnHide start and
 * stop the plotter and must be called in pairs.
 */
#region Using directives

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Drawing;
using GaltaVan.IO;
using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.Mathematics;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.UI.Plots.Drawables;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations;
using GaltaVan.LabAssistant.DataSets.TableAlgebra;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI.TableParser;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Documents;

#endregion

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
	/// <summary>
	/// Properties editor control for the line offset calculator.
	/// </summary>
	public partial class LineOffsetPropertiesControl : UserControl, IDataSetProvider, ITableCalculatorEvaluatorInterface, ITableCalculatorPropertiesInterface,
		IDisplayStateListener
	{
		#region Member variables

		/// <summary>
		/// Exposed read-only through the interface. m_valid is set by UpdateValid. m_modified is
		/// set true by UISettingWasModified and cleared by ApplyProperties.
		/// </summary>
		private readonly Property<bool> m_valid = new Property<bool>(false);
		private readonly Property<bool> m_modified = new Property<bool>(false);

		/// <summary>
		/// Unit and quantity fields below are captured once in the constructor from the key data
		/// and coordinate columns and never refreshed.
		/// </summary>
		private readonly TableValue m_table;
		private readonly bool m_applicable;
		private readonly DataSet m_evaluatorData;
		private readonly String m_unit;
		private readonly String m_coordUnit;
		private readonly String m_coordQuantity;
		/// <summary>
		/// True when the coordinate column's type id equals 2; it is passed to CoordEventUtility.
		/// </summary>
		private readonly bool m_isCoordAbsoluteTime;

		/// <summary>
		/// Clone of m_table whose evaluator data receives unapplied UI values, so the plot shows
		/// the result before Apply.
		/// </summary>
		private readonly TableValue m_previewTable;
		private readonly DataSet m_previewEvaluatorData;

		private TablePlotter m_tablePlotter;
		private CoordEventUtility m_coordEventUtility;

		/// <summary>
		/// While a BeginUpdate handle is open, the edit, radio and coordinate change handlers
		/// return early.
		/// </summary>
		private readonly UpdatingState m_updatingState = new UpdatingState();
		/// <summary>
		/// Replaced by a new instance on every plot mode change.
		/// </summary>
		private LineOffsetInteractor m_offsetInteractor;

		/// <summary>
		/// The preview entry in both branches of CreatePlotter; the interactor drags it.
		/// </summary>
		private TablePlotter.TablePlotEntry m_entryDraggable;
		#endregion

		#region Constructors

		/// <summary>
		/// Instantiates a LineOffsetPropertiesControl.
		/// </summary>
		/// <param name="table">The table that we will be editing.</param>
		public LineOffsetPropertiesControl(TableValue table, bool applicable)
		{
			m_table = table;
			m_applicable = applicable;

			m_evaluatorData = TableCalculator.GetEvaluatorData(table);

			String keyDataColumn = TableCalculator.GetKeyDataColumn(table);
			m_unit = table.getColumnUnit(keyDataColumn);
			String keyCoordColumn = TableCalculator.GetKeyCoordColumn(table);
			m_coordUnit = table.getColumnUnit(keyCoordColumn);
			m_coordQuantity = table.getColumnQuantity(keyCoordColumn);
			m_isCoordAbsoluteTime = table.getColumnTypeId(keyCoordColumn) == 2;

			m_previewTable = (TableValue)m_table.Clone();
			m_previewEvaluatorData = TableCalculator.GetEvaluatorData(m_previewTable);

			// InitializeComponent must precede CreatePlotter, which uses plot and the panels.
			// CreatePlotter must precede AddInteractor, which needs m_entryDraggable and
			// m_tablePlotter.
			InitializeComponent();

			m_tablePlotter = CreatePlotter();

			AddInteractor();

			// The guard stops CheckedChanged and TextChanged handlers fired by initial values from
			// marking the control modified.
			using (UpdateHandle updateHandle = m_updatingState.BeginUpdate())
			{
				this.radioUnitOverHour.Checked = true;
				UpdateUnit();
				TransferToUICoordOrigin();
				UpdateCoordOriginControl();
				UpdateValid();
				UpdatePreview();
			}
		}

		internal static void Register()
		{
			// Registers this control as the editor for the line-offset evaluator key, and
			// registers a "Line offset" table creator.
			PropEditorFactoryManager.Instance.RegisterEditor(LineOffsetFactory.KeyEvaluator, typeof(LineOffsetPropertiesControl));

			CalculatedTableCreatorManager.Register(new Processor(), "Line offset", "Subtracts a linear function.",
				ColumnInfoEditFlags.All);
		}

		private class Processor : ITableColumnPairProcessor
		{
			TableValue ITableColumnPairProcessor.Process(TableSourcePair source)
			{
				TableValue table = LineOffsetFactory.CreateLineOffset(source.ValueSource.Table, source.ValueSource.KeyColumn,
					source.CoordSource.KeyColumn, source.SubtractBaseline);
				return table;
			}
		}
		#endregion

		/// <summary>
		/// Null whenever the edit holds no valid value.
		/// </summary>
		internal Double? CurrentOffset
		{
			get
			{
				return editOffset.ValueEx.ToNullable();
			}
		}
		internal Double? CurrentSlope
		{
			get
			{
				return editSlope.ValueEx.ToNullable();
			}
		}
		/// <summary>
		/// Returns the coordinate editor's value when it has one. Otherwise it approximates the
		/// source's origin under a read lock on the preview table, and uses 0.0 when no
		/// approximation exists.
		/// </summary>
		internal Double? CurrentEffectiveOrigin
		{
			get
			{
				Double? coordinate = m_coordEventUtility.Coordinate;
				if (coordinate != null)
					return coordinate;

				using (AcquiredLock acq = m_previewTable.lockNonRecursive(LockType.READ))
				{
					DataSet evalData = TableCalculator.GetEvaluatorData(m_previewTable);
					TableSourcePair pair = TableSourcePair.GetCoordSource(evalData, "source");
					Double? approxOrigin = TableCalculator.GetApproximateCoordOrigin(pair);

					return approxOrigin ?? 0.0;
				}
			}
		}

		#region Control handling

		/// <summary>
		/// Also creates m_coordEventUtility bound to the "coordOrigin" key. The red source entry is
		/// selected only when not applicable. Applicable mode adds a green preview and a yellow
		/// output; otherwise the preview itself is shown in yellow as "Output".
		/// </summary>
		private TablePlotter CreatePlotter()
		{
			TablePlotter plotter = new TablePlotter(plot, panelToolBar, panelCheckBoxContainer,
				PlotterOptions.HasHorizontalScroller | PlotterOptions.HasVerticalScroller |
				PlotterOptions.HasSource | PlotterOptions.HasFunction, default(PlotterState));
			QuantifiedUnit qu = new QuantifiedUnit(m_coordQuantity, m_coordUnit);
			m_coordEventUtility = new CoordEventUtility(panelCoordEdit, plotter, "coordOrigin",
				@"x{\sub 0}", qu, m_isCoordAbsoluteTime);
			m_coordEventUtility.CoordChanged += coordEventUtility_CoordChanged;

			TableSourcePair sourceTuple = TableSourcePair.GetCoordSource(m_evaluatorData, "source");
			ExternalValue etable = sourceTuple.CoordSource.Table;
			RootedValue rootValue = RootedValue.FromExternalValue(etable);
            
            var entry = new TablePlotter.TablePlotEntry("Source", rootValue, sourceTuple.CoordSource.KeyColumn,
				sourceTuple.ValueSource.KeyColumn);
			entry.Color = Color.Red;
			entry.Selected = !m_applicable;
			plotter.AddEntry(entry);

			// Baseline subtraction follows the source pair's setting.
			plotter.SubtractBaselines = sourceTuple.SubtractBaseline;

			if (m_applicable)
			{
                TablePlotter.TablePlotEntry previewEntry = TablePlotter.ExtractDefaultTablePlot(m_previewTable, "Preview");
				previewEntry.Color = Color.Green;
				previewEntry.Selected = true;
				plotter.AddEntry(previewEntry);
				m_entryDraggable = previewEntry;

                TablePlotter.TablePlotEntry outputEntry = TablePlotter.ExtractDefaultTablePlot(m_table, "Output");
				outputEntry.Color = Color.Yellow;
				outputEntry.Selected = true;
				plotter.AddEntry(outputEntry);
			}
			else
			{
                TablePlotter.TablePlotEntry previewEntry = TablePlotter.ExtractDefaultTablePlot(m_previewTable, "Output");
				previewEntry.Color = Color.Yellow;
				previewEntry.Selected = true;
				plotter.AddEntry(previewEntry);
				m_entryDraggable = previewEntry;
			}

			return plotter;
		}

		/// <summary>
		/// Creates a fresh interactor on each call and adds it to the plot control.
		/// </summary>
		private void AddInteractor()
		{
			m_offsetInteractor = new LineOffsetInteractor(this, m_tablePlotter, m_entryDraggable);
			m_tablePlotter.getPlotControl().AddInteractor(m_offsetInteractor, true);
		}

		private void ModeTracker_ModeChanged(object source, UIModeChangedEventArgs e)
		{
			AddInteractor();
		}

		/// <summary>
		/// A null stored origin selects the source's own origin; any value selects the specified
		/// origin.
		/// </summary>
		private void TransferToUICoordOrigin()
		{
			Double? coordOrigin = CDouble.ToNullable(m_evaluatorData.getFloat("coordOrigin"));
			radioSourceCoordOrigin.Checked = (coordOrigin == null);
			radioSpecdCoordOrigin.Checked = (coordOrigin != null);
		}
        #endregion

		#region IDisplayStateListener Members

		public void OnShow()
		{
			// This runs outside the updating guard. If it changes radioSourceCoordOrigin, that
			// handler runs and marks the control modified.
			TransferToUICoordOrigin();
			UpdateCoordOriginControl();
			UpdateValid();
			UpdatePreview();
			m_tablePlotter.Start();
			m_coordEventUtility.OnShow();

            // Subscribed here and removed in OnHide; an unpaired second OnShow would subscribe
            // twice.
            this.m_tablePlotter.getPlotControl().ModeTracker.ModeChanged += ModeTracker_ModeChanged;
		}

		public void OnHide()
		{
            m_tablePlotter.getPlotControl().ModeTracker.ModeChanged -= ModeTracker_ModeChanged;
            m_coordEventUtility.OnHide();
			m_tablePlotter.Stop();
		}

		#endregion

		#region ITableCalculatorPropertiesInterface Members

		IReadProperty<Boolean> ITableCalculatorPropertiesInterface.Modified
		{
			get { return m_modified.Reader; }
		}

		IReadProperty<Boolean> ITableCalculatorPropertiesInterface.Valid
		{
			get { return m_valid.Reader; }
		}

		/// <summary>
		/// Checks offset, then slope, then the origin (only when the specified radio is checked).
		/// It returns the first failure, or null when all pass.
		/// </summary>
		public ValidationErrors ValidateProperties()
		{
			DoubleEx offs = editOffset.ValueEx;
			if (!offs.Valid)
				return new ValidationErrors("Offset not specified");

			DoubleEx slope = editSlope.ValueEx;
			if (!slope.Valid)
				return new ValidationErrors("Slope not specified");

			if (radioSpecdCoordOrigin.Checked && m_coordEventUtility.Undefined)
				return new ValidationErrors("Coordinate origin not specified");

			return null;
		}

		private void UpdateValid()
		{
			ValidationErrors errors = ValidateProperties();
			m_valid.Set(errors == null);
		}

		/// <summary>
		/// The edits transfer their values under their DataSetKeys "offset" and "slope". The
		/// source-origin choice is stored as a null coordOrigin, which TransferToUICoordOrigin
		/// reads back the same way. m_valid is not recomputed here.
		/// </summary>
		void ITableCalculatorPropertiesInterface.ApplyProperties()
		{
			editOffset.TransferToDataSet();
			editSlope.TransferToDataSet();

			if (radioSpecdCoordOrigin.Checked)
				m_coordEventUtility.CommitToDataSet();
			else
				m_evaluatorData.setFloat("coordOrigin", null);

			m_modified.Set(false);
		}

		/// <summary>
		/// Values are written only when offset, slope and (if specified) the origin are all
		/// present. Otherwise the previous preview keys stay and "emptyOverride" is set true. For
		/// example, offset 2 with a blank slope leaves the keys unchanged and sets emptyOverride.
		/// With the source origin selected, coordOrigin is written as null.
		/// </summary>
		private void UpdatePreview()
		{
			DoubleEx offsetEx = editOffset.ValueEx;
			Double? offset = offsetEx.ToNullable();
			Double? slope = editSlope.ValueEx.ToNullable();
			bool valid = offset != null && slope != null;

			Double? coordOrigin = null;
			if (radioSpecdCoordOrigin.Checked)
			{
				coordOrigin = m_coordEventUtility.Coordinate;
				valid &= (coordOrigin != null);
			}

			// A single write lock keeps the key updates together.
			using (m_previewEvaluatorData.Lock(LockType.WRITE))
			{
				if (valid)
				{
					DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "offset", offset);
					DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "slope", slope);
					DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "coordOrigin", coordOrigin);
				}

				DataSetUtil.SetBooleanIfDiff(m_previewEvaluatorData, "emptyOverride", !valid);
			}
		}

		#endregion

		#region ITableCalculatorEvaluatorInterface Members

		DataSet IDataSetProvider.getDataSet()
		{
			return m_evaluatorData;
		}

		ColumnInfoEditFlags ITableCalculatorEvaluatorInterface.ColumnInfoEditFlags
		{
			// No column info is editable and no quantity or unit is suggested.
			get { return ColumnInfoEditFlags.None; }
		}

		IReadProperty<String> ITableCalculatorEvaluatorInterface.SuggestedQuantity
		{
			get { return null; }
		}

		IReadProperty<String> ITableCalculatorEvaluatorInterface.SuggestedUnit
		{
			get { return null; }
		}

		#endregion

		private void integralLabel_Click(object sender, EventArgs e)
		{

		}

		private void UpdateCoordOriginControl()
		{
			// The coordinate editor is enabled only while the specified-origin radio is checked.
			bool enabled = radioSpecdCoordOrigin.Checked;
			m_coordEventUtility.Enabled = enabled;
		}

		/// <summary>
		/// The slope is always stored in data unit over coordinate unit; WantedUnit sets the
		/// displayed unit. Only when the coordinate unit is exactly "s" do the radios appear to
		/// choose /h or /s. For example, data "mV", coordinate "s" and hour checked give ValueUnit
		/// mV/s and WantedUnit mV/h.
		/// </summary>
		private void UpdateUnit()
		{
			editOffset.ValueUnit = m_unit;

			bool timeDer = m_coordUnit == "s";
			String derUnit;
			if (timeDer)
			{
				derUnit = radioUnitOverHour.Checked ? "h" : "s";
				radioUnitOverSecond.Text = Unit.DivideUnits(m_unit, "s", UnitTransform.SIUnitAndPrefix).
					GetSymbolString(true);
				radioUnitOverHour.Text = Unit.DivideUnits(m_unit, "h", UnitTransform.SIUnitAndPrefix).
					GetSymbolString(true);
			}
			else
				derUnit = m_coordUnit;

			String resultingUnit = Unit.DivideUnits(m_unit, m_coordUnit, UnitTransform.SIUnitAndPrefix).GetSymbolString(true);
			String wantedUnit = Unit.DivideUnits(m_unit, derUnit, UnitTransform.SIUnitAndPrefix).GetSymbolString(true);
			editSlope.ValueUnit = resultingUnit;
			editSlope.WantedUnit = wantedUnit;

			radioUnitOverHour.Visible = timeDer;
			radioUnitOverSecond.Visible = timeDer;
		}


		/// <summary>
		/// Only this radio is wired. Because both radios share panel1, checking seconds unchecks
		/// hour and also lands here. There is no updating guard; UpdateUnit marks nothing modified.
		/// </summary>
		private void radioUnitOverHour_CheckedChanged(object sender, EventArgs e)
		{
			UpdateUnit();
		}

		private void LineOffsetPropertiesControl_Load(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Fixed sequence: mark modified, revalidate, refresh preview data, then redraw so the plot
		/// reads the new preview.
		/// </summary>
		private void UISettingWasModified()
		{
			m_modified.Set(true);
			UpdateValid();
			UpdatePreview();
			m_tablePlotter.getPlotControl().updatePlot();
		}

		/// <summary>
		/// Calls UISettingWasModified directly, regardless of the updating guard.
		/// </summary>
		internal void SetOffsetAndSlope(Double offset, Double slope)
		{
			editOffset.Value = offset;
			editSlope.Value = slope;

			UISettingWasModified();
		}

		private void EditTextChanged()
		{
			// Suppressed during constructor initialisation only.
			if (m_updatingState.IsUpdating)
				return;

			UISettingWasModified();
		}

		private void edit_TextChanged(object sender, EventArgs e)
		{
			EditTextChanged();
		}


		/// <summary>
		/// Re-enables or disables the coordinate editor before the preview reads
		/// m_coordEventUtility.Coordinate.
		/// </summary>
		private void radioCoordOrigin_CheckedChanged(object sender, EventArgs e)
		{
			if (m_updatingState.IsUpdating)
				return;

			UpdateCoordOriginControl();

			UISettingWasModified();
		}

		/// <summary>
		/// Same path as a radio change, so a moved origin immediately refreshes the preview.
		/// </summary>
		private void coordEventUtility_CoordChanged(object sender, EventArgs e)
		{
			if (m_updatingState.IsUpdating)
				return;

			UpdateCoordOriginControl();

			UISettingWasModified();
		}
	}
}
