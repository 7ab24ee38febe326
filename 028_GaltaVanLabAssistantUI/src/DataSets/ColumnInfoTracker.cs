/*
 * Builds a second table with one row of statistics for each tracked section of a data table, and a
 * row colour scheme to display it. startTrack takes the table's time column as x and stores the
 * chosen y column and section mask. updateInfoTable then locks both tables, clears every info
 * column, sets units and calls getColumnSectionStatistics, which walks each section's sample range
 * to gather count, extremes, mean, spread, a fitted slope and integrals. Each added row also
 * appends a brush to sectionColors, and the format provider from getFormatProvider reads that list
 * by row index to tint rows by section type.
 */
#region Using directives

using System;
using System.Collections;
using System.Drawing;
using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using LabAssistantCore = GaltaVan.LabAssistant.Core;

#endregion

namespace GaltaVan.LabAssistant.UI.DataSets {
public class ColumnInfoTracker
{
	/// <summary>
	/// Bit flags for the trackSections mask passed to startTrack; TRACK_ALL (3) keeps both baseline
	/// and main sections.
	/// </summary>
	public const int TRACK_BASELINE = 1;
	public const int TRACK_MAIN = 2;
	public const int TRACK_ALL = TRACK_BASELINE | TRACK_MAIN;

	public static readonly Brush MAIN_SECTION_COLOR = new SolidBrush(Color.FromArgb(
		255, 220, 220));

	public static readonly Brush BASELINE_SECTION_COLOR = new SolidBrush(Color.FromArgb(
		220, 255, 220));

	/// <summary>
	/// Every value starts as NaN, so a section whose range is empty, or too short for a fit or an
	/// integral, still yields a row with NaN in those columns.
	/// </summary>
	private class SectionStatistics {
		internal int numData;
		internal double min = double.NaN;
		internal double max = double.NaN;
		internal double average = double.NaN;
		internal double aveStdDev = double.NaN;
		internal double slope = double.NaN;
		internal double slopeStdDev = double.NaN;
		internal double integral = double.NaN;
		internal double peakArea = double.NaN;
	}

	private sealed class ColumnInfoFormatProvider : IGridFormatProvider
	{
		private ColumnInfoTracker owner;
		private IGridFormatProvider baseProvider;

		internal ColumnInfoFormatProvider(ColumnInfoTracker owner, 
			IGridFormatProvider baseProvider)
		{
			this.owner = owner;
			this.baseProvider = baseProvider;
		}

		public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider)
		{ baseProvider.setDefaultFormatProvider(provider); }

		/// <summary>
		/// All cells share the single owner.cellFormat instance, and this method re-points it on
		/// each call, so a returned format only holds until the next call. The row index y is used
		/// as the section index because updateInfoTable appends one colour per row.
		/// </summary>
		public ICellFormat cellFormatAt(int x, int y)
		{
			ICellFormat baseFormat = baseProvider.cellFormatAt(x, y);
			int sectionIndex = y;
			// Rows with no base format yield null, since the shared format relies on the base
			// format for text colour, font and format string.
			if (baseFormat == null) return null;
			owner.cellFormat.baseFormat = baseFormat;
			owner.cellFormat.sectionIndex = sectionIndex;
			return owner.cellFormat;
		}

		public ICellFormat cellEditFormatAt(int x, int y)
		{ return baseProvider.cellEditFormatAt(x, y); }

		public float columnWidthAt(int x) { return baseProvider.columnWidthAt(x); }

		public float rowHeightAt(int y) { return baseProvider.rowHeightAt(y); }

		public void AddFormatListener(IEventListener listener)
		{ baseProvider.AddFormatListener(listener); }

		public void RemoveFormatListener(IEventListener listener)
		{ baseProvider.RemoveFormatListener(listener); }

		public void ClearFormatCache() { }
	}

	private sealed class ColumnCellFormat : ICellFormat
	{
		private ColumnInfoTracker owner;
		internal ICellFormat baseFormat;
		internal int sectionIndex;

		internal ColumnCellFormat(ColumnInfoTracker owner)
		{
			this.owner = owner;
		}

		public Pen getBorder(BorderSide borderSide)
		{
			// Rows that have a section colour get a border in the system control colour; any other
			// row keeps the base border.
			if (sectionIndex >= 0 && sectionIndex < owner.sectionColors.Count)
				return new Pen(SystemColors.Control);
			return baseFormat.getBorder(borderSide);
		}

		public Brush getPattern()
		{
			if (sectionIndex >= 0 && sectionIndex < owner.sectionColors.Count)
				return (Brush) owner.sectionColors[sectionIndex];
			return baseFormat.getPattern();
		}

		public Color getTextColor() { return baseFormat.getTextColor(); }
		public Font getFont() { return baseFormat.getFont(); }
		public String getFormatStr() { return baseFormat.getFormatStr(); }

		public StringFormat StringDrawFormat
		{
			get { return baseFormat.StringDrawFormat; }
		}

		public Prefix getDefaultPrefix() { return baseFormat.getDefaultPrefix(); }

		public TimeFormat getTimeFormat() { return baseFormat.getTimeFormat(); }
	}

	/// <summary>
	/// The info table's columns are added at once, but no statistics exist until startTrack finds a
	/// time column.
	/// </summary>
	public ColumnInfoTracker(TableValue trackedTable)
	{
        this.trackedTable = trackedTable;
		cellFormat = new ColumnCellFormat(this);
		prepareTable();
	} 

	public TableValue getInfoTable() { return infoTable; } 

	/// <summary>
	/// Does nothing when the tracked table has no time column, leaving any earlier columns and mask
	/// in place. updateInfoTable is only called from here, so the info table reflects the tracked
	/// table as of the last successful call.
	/// </summary>
	public void            startTrack(String yColumnName, int trackSections) {
		TableInfoDistiller.ColumnInfo timeColumn = TableInfoDistiller.findTimeColumn(
			trackedTable);
		if (timeColumn != null) {
			xColumnName = timeColumn.name;
			this.yColumnName = yColumnName;
			this.trackSections = trackSections;
			updateInfoTable();
		}
	}

	/// <summary>
	/// Clears the column names only; the info table and row colours keep their last contents.
	/// </summary>
	public void stopTrack()
	{
		xColumnName = null;
		yColumnName = null;
	}

	public IGridFormatProvider getFormatProvider(IGridFormatProvider provider)
	{
		return new ColumnInfoFormatProvider(this, provider);
	}

	/// <summary>
	/// These column keys are the ones updateInfoTable looks up by name; numData and duration get
	/// their own format strings.
	/// </summary>
	private void prepareTable() {
		infoTable.addStringColumn("name", LabAssistantCore.LabAssistantResources.GetDefaultString("name"));
		infoTable.addDoubleColumn("numData", LabAssistantCore.LabAssistantResources.GetDefaultString("numData"));
		infoTable.createColumnInfo("numData").setString("format", "#");
		infoTable.addTimeColumn("startTime", LabAssistantCore.LabAssistantResources.GetDefaultString("startTime"));
		infoTable.addTimeColumn("endTime", LabAssistantCore.LabAssistantResources.GetDefaultString("endTime"));
		infoTable.addDoubleColumn("duration", LabAssistantCore.LabAssistantResources.GetDefaultString("duration"));
		infoTable.createColumnInfo("duration").setString("format", "##d ##h ##m ##s");
		infoTable.addDoubleColumn("mean", LabAssistantCore.LabAssistantResources.GetDefaultString("mean"));
		infoTable.addDoubleColumn("meanStdDev", LabAssistantCore.LabAssistantResources.GetDefaultString("meanStdDev"));
		infoTable.addDoubleColumn("slope", LabAssistantCore.LabAssistantResources.GetDefaultString("slope"));
		infoTable.addDoubleColumn("slopeStdDev", LabAssistantCore.LabAssistantResources.GetDefaultString("slopeStdDev"));
		infoTable.addDoubleColumn("minimum", LabAssistantCore.LabAssistantResources.GetDefaultString("minimum"));
		infoTable.addDoubleColumn("maximum", LabAssistantCore.LabAssistantResources.GetDefaultString("maximum"));
		infoTable.addDoubleColumn("integral", LabAssistantCore.LabAssistantResources.GetDefaultString("integral"));
		infoTable.addDoubleColumn("peakArea",  "Peak Area");
	} 

	/// <summary>
	/// Returns one slot per section, in section order. Slots for sections excluded by trackSections
	/// stay null, and updateInfoTable uses that to skip them. A tracked section with no sample
	/// range keeps numData 0 and NaN statistics. A DataSetException is passed to
	/// Unexpected.exception and the partly filled array is still returned.
	/// </summary>
	private SectionStatistics[] getColumnSectionStatistics(String xColumnName, 
		String yColumnName, bool useBaselineCorrection)
	{
		TableValue table = trackedTable;
		TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(
			table, false);
		if (sections == null) return new SectionStatistics[0];

		int numSections = sections.getNumSections();
		SectionStatistics[] statistics = new SectionStatistics[numSections];
		try {
			IDoubleVector xVector = table.getDoubleColumn(xColumnName);
			IDoubleVector yVector = table.getDoubleColumn(yColumnName);
			table.getConnectionColumn();

			IncrementalVectorScanner xVectorScanner = new
				IncrementalVectorScanner(xVector);
            GaltaVan.Util.StdMath.LeastSquareFitter fitter = new 
                GaltaVan.Util.StdMath.LeastSquareFitter(2);
			double[] fittingVector = new double[2];
			// Integrator takes care of baseline sections itself.
			Integrator integrator = useBaselineCorrection ? 
				new BaselinedIntegrator(table, yColumnName, xColumnName) : 
				new Integrator(table, yColumnName, xColumnName);

            for(int i = 0; i != numSections; ++i) {
				TableSection section = sections.Get(i);
                // A section of any other type passes both checks and is always analysed.
                if (section.getType() == SectionType.BASELINE && (trackSections & TRACK_BASELINE) == 0) continue;
                if (section.getType() == SectionType.MAIN && (trackSections & TRACK_MAIN) == 0) continue;
                // The fitter is reset for each section, so each slope comes from that section's
                // points alone.
                fitter.beginFit();
				SectionStatistics stat = new SectionStatistics();
				statistics[i] = stat;

				double min = double.PositiveInfinity;
				double max = double.NegativeInfinity;
				double ave = 0;
				double sqrSum = 0;
				double sectionstart = sections.getSectionStart(table, i);
				double sectionend = sections.getSectionEnd(table, i);
				// The sample range comes from the integrator, so the statistics and the integrals
				// use the same indices.
				IntRange range = integrator.GetSectionIndexRange(i);				
                if (range != null && range.Count != 0) {
					int rangeBegin = range.First;
					int rangeEnd = range.Last;

					// Each loop pass handles the point carried in xOld and yOld and pre-reads the
					// next one, so the baseline is subtracted once per point.
					double xOld = xVector[rangeBegin];
					double yOld = yVector[rangeBegin];
					double dx = 1.0;
					BaselineFunction baselineFunction = null;
					// The baseline function value at each x is subtracted from y before any
					// statistic is taken; a section without a baseline function uses raw y.
					if (useBaselineCorrection) {
						baselineFunction = section.getBaselineFunction(
							table, yColumnName);
						if (baselineFunction != null) {
							yOld -= baselineFunction.evaluate(xOld);
						}
					}
					int p;
					for(p = rangeBegin; p <= rangeEnd; p++) {
					    double xRef = xOld;
					    double yRef = yOld;
					
					    // At the vector's last sample there is no next point, so dx keeps the
					    // previous step's width, or 1.0 if no step was read.
					    if (p < xVector.Count - 1) {
						    double xNew = xVector[p + 1];
						    double yNew = yVector[p + 1];
						    if (baselineFunction != null) {
							    yNew -= baselineFunction.evaluate(xNew);
							}
						    dx = xNew - xRef;
						    xOld = xNew;
						    yOld = yNew;
					    }
					    // Each row is weighted by dx and fits y = a + b·(x − sectionstart), and b,
					    // read later from vector[1], is the slope. For example, x = 12 in a
					    // section starting at 10 with next x = 13 adds row [1, 2] with target y·1.
					    fittingVector[0] = dx;
					    fittingVector[1] = (xRef - sectionstart) * dx;

					    fitter.addLine(fittingVector, yRef * dx);
					    min = System.Math.Min(yRef, min);
					    max = System.Math.Max(yRef, max);
					    ave += yRef;
					    sqrSum += yRef * yRef;
					}
					int count = rangeEnd - rangeBegin + 1;
					stat.numData = count;
					stat.min = min;
					stat.max = max;
					stat.average = ave / count;
					// This is the sample standard deviation from the running sums. For y = 1, 2,
					// 3, a sum of 6 and squares of 14 give (14 − 36/3)/2 = 1, so aveStdDev is 1.
					stat.aveStdDev = System.Math.Sqrt((sqrSum - ave *ave / count) / (count - 1));
					
					// The slope and its error are only computed for three or more points.
					if (count > 2) {
						LeastSquareFitter.RatedFit f = fitter.solveAndRate();
						stat.slopeStdDev = System.Math.Sqrt(f.squareError / f.ndf);
						stat.slope = f.vector[1];
					}

					// Integrals need at least two points. A CalculationFailedException leaves as
					// NaN whichever of integral and peakArea was not yet set.
					if (count > 1) {
						try {
							double integral = integrator.integrateSection(i);
							stat.integral = integral;
							DoubleEx peak = integrator.IntegrateSectionToBaselinelet(i);
							if (peak.Valid)
								stat.peakArea = peak.Value;
						
						} catch (CalculationFailedException) {
						}
					}
				}
			}
		} catch (DataSetException e) {
			Unexpected.exception(e);
		}

		return statistics;
	}

	/// <summary>
	/// Locks the tracked table, then the info table, and releases them in reverse order in the
	/// finally block, including on the early return when there are no sections.
	/// </summary>
	private void updateInfoTable() {

		AcquiredLock technicalLock =
			trackedTable.Lock(1);
		AcquiredLock trackedLock =
			infoTable.Lock(3);

		try {
			TableSectionsValue sections =
				TableSectionsValue.getSectionsFromTable(
					trackedTable, false);
			if (sections == null) return; // Update later.

			StringVector nameColumn = infoTable.getStringColumn("name");
			IDoubleVector numDataColumn = infoTable.getDoubleColumn("numData");
			IDoubleVector startColumn = infoTable.getTimeColumn("startTime");
			IDoubleVector endColumn = infoTable.getTimeColumn("endTime");
			IDoubleVector durColumn = infoTable.getDoubleColumn("duration");
			IDoubleVector averageColumn = infoTable.getDoubleColumn("mean");
			IDoubleVector avgStdDevColumn = infoTable.getDoubleColumn("meanStdDev");
			IDoubleVector slopeColumn = infoTable.getDoubleColumn("slope");
			IDoubleVector slopeStdDevColumn = infoTable.getDoubleColumn("slopeStdDev");
			IDoubleVector minColumn = infoTable.getDoubleColumn("minimum");
			IDoubleVector maxColumn = infoTable.getDoubleColumn("maximum");
			IDoubleVector areaColumn = infoTable.getDoubleColumn("integral");
            IDoubleVector peakAreaColumn = infoTable.getDoubleColumn("peakArea");


			// All columns and the colour list are emptied together, so row i of every column and
			// sectionColors[i] describe the same section.
			nameColumn.Clear();
			numDataColumn.Clear();
			startColumn.Clear();
			endColumn.Clear();
			durColumn.Clear();
			averageColumn.Clear();
			avgStdDevColumn.Clear();
			slopeColumn.Clear();
			slopeStdDevColumn.Clear();
			minColumn.Clear();
			maxColumn.Clear();
			areaColumn.Clear();
			peakAreaColumn.Clear();
			sectionColors.Clear();

            String yUnitName = trackedTable.getColumnUnit(yColumnName);
			String xUnitName = trackedTable.getColumnUnit(xColumnName);
			// A missing x unit defaults to seconds only when the column's type code is 18;
			// otherwise it stays as read.
			if (xUnitName == null || xUnitName.Length == 0) {
				if (trackedTable.getColumnType(xColumnName).Type == 18) {
					xUnitName = "s";
				}
			}

			infoTable.setColumnUnit("mean", yUnitName);
			infoTable.setColumnUnit("meanStdDev", yUnitName);
			infoTable.setColumnUnit("minimum", yUnitName);
			infoTable.setColumnUnit("maximum", yUnitName);

			String slopeUnitName = null;
			String integralUnitName = null;
            // The slope gets the y unit divided by the x unit and the integral gets their product,
            // both reduced. With a null x unit, both stay null and those columns lose their unit.
            if (xUnitName != null) {
			    slopeUnitName = Unit.DivideUnits(
					yUnitName, xUnitName,
					UnitTransform.REDUCE | UnitTransform.FOLD).GetSymbolString(true);
				integralUnitName = Unit.MultiplyUnits(
					yUnitName, xUnitName,
					UnitTransform.REDUCE | UnitTransform.FOLD).GetSymbolString(true);
            }

			infoTable.setColumnUnit("slope", slopeUnitName);
			infoTable.setColumnUnit("slopeStdDev", slopeUnitName);
			infoTable.setColumnUnit("integral", integralUnitName);
            infoTable.setColumnUnit("peakArea", integralUnitName);

			int numSections = sections.getNumSections();
			SectionStatistics[] stats =
				getColumnSectionStatistics(xColumnName, yColumnName, true);
			for (int i = 0; i != numSections; ++i) {
				TableSection section = sections.Get(i);

                SectionStatistics stat = stats[i];
				if (stat == null) continue; // section is not tracked
				nameColumn.Add(section.getName());
				numDataColumn.Add(stat.numData);

				double startTime = sections.getSectionStart(trackedTable, i);
				double endTime = sections.getSectionEnd(trackedTable, i);
				startColumn.Add(startTime);
				endColumn.Add(endTime);
				durColumn.Add(endTime - startTime);
				averageColumn.Add(stat.average);
				avgStdDevColumn.Add(stat.aveStdDev);
				slopeColumn.Add(stat.slope);
				slopeStdDevColumn.Add(stat.slopeStdDev);
				minColumn.Add(stat.min);
				maxColumn.Add(stat.max);
				areaColumn.Add(stat.integral);
				peakAreaColumn.Add(stat.peakArea);
				// Each row appended above also appends exactly one brush, keeping sectionColors
				// aligned with the info table's rows for ColumnCellFormat.
				if (section.getType() == SectionType.BASELINE) {
					sectionColors.Add(BASELINE_SECTION_COLOR);
				} else {
					sectionColors.Add(MAIN_SECTION_COLOR);
				}
			}
		} catch (DataSetException e) {
			Unexpected.exception(e);
		} finally {
			trackedLock.Unlock();
			technicalLock.Unlock();
		}
	}

	private bool IsValidSection(int indexSection)
	{
		return indexSection >= 0 && indexSection < sectionColors.Count;
	}

	TableValue trackedTable;
	TableValue infoTable = new TableValue();
	ArrayList sectionColors = new ArrayList();
	int trackSections;

	String xColumnName, yColumnName;
	ColumnCellFormat cellFormat;

}
}
