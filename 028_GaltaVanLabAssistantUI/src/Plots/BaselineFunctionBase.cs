/*
 * Builds a piecewise baseline function out of the baseline functions stored in a table's sections,
 * with one interval per section that has a matching baseline function. The function is rebuilt
 * lazily: the constructor forces a first build, and later Lock and hasBaselineFunctions rebuild it
 * when a setting has changed or the table's change count has moved. Rebuild reads the time origin
 * before building intervals, so the X shift applied to the interval bounds always uses the current
 * origin. Subclasses supply the interval type through CreateInterval and the integration.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.Util;
using System;
using System.Collections;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Provides an abstract base class for baseline functions that can be integrated.
	/// </summary>
	public abstract class BaselineFunctionBase : SimpleFunction, IIntegratableFunction
	{
		private TableValue table;
		private string columnName;

		/// <summary>
		/// The Subtract flags and origins are shared with subclasses. A private *Set flag records
		/// that the origin was set through its property, so AcquireTimeOrigin keeps that value
		/// instead of overwriting it on every rebuild.
		/// </summary>
		protected bool shouldSubtractTimeOriginX = false;
		protected bool shouldSubtractTimeOriginY = false;
		protected double timeOriginX = 0.0;
		bool timeOriginXSet = false;
		protected double timeOriginY = 0.0;
		bool timeOriginYSet = false;

		private string actualColumnName; 

		public BaselineFunctionBase(TableValue table, string columnName, bool subtractX)
		{
			this.table = table;
			this.columnName = columnName;

			shouldSubtractTimeOriginX = subtractX;

			// Forces a build even when the table's change count happens to equal the default of
			// m_numTableChanges.
			m_needRebuild = true;
			RebuildIfNeeded();
		}

		public BaselineFunctionBase(TableValue table, bool subtractX)
			: this(table, null, subtractX)
		{
		}

		private void BuildIntervals()
		{
			// The read lock covers the section, time-column and baseline reads and is released in
			// finally, including on an early return.
			AcquiredLock l = table.Lock(LockType.READ);
			try
			{
				TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(table, false);
				if (sections == null)
					return;

				TableInfoDistiller.ColumnInfo timeColumn = TableInfoDistiller.findTimeColumn(table);
				if (timeColumn == null)
					return;

				// For example, with an origin of 10 and a section from 12 to 20, the interval
				// becomes 2 to 8.
				double subtractVal = shouldSubtractTimeOriginX ? timeOriginX : 0.0;

				ArrayList cintervals = new ArrayList();

				IDoubleVector timeVector = table.getDoubleColumn(timeColumn.name);

				int numSections = sections.getNumSections();
				for (int sectionindex = 0; sectionindex < numSections; sectionindex++)
				{
					TableSection section = sections.Get(sectionindex);
					BaselineFunction[] functions = section.getBaselineFunctions(table);

					if (functions != null && functions.Length > 0)
					{
						BaselineFunction function = null;
						// With no column given, each section uses its first baseline function, and
						// actualColumnName ends up holding the column of the last section that
						// matched.
						if (columnName == null)
						{
							function = functions[0];
							actualColumnName = function.getColumnName();
						}
						else
						{
							// Stops at the first function whose column name matches; a section
							// with no match adds no interval.
							for (int i = 0; i < functions.Length && function == null; i++)
							{
								if (functions[i].getColumnName().Equals(columnName))
									function = functions[i];
							}
						}

						if (function != null)
						{
							double start = section.getStart();
							double end;
							// The end is the section's own end if it has one, otherwise the next
							// section's start, and for the last open section the final time value.
							if (section.getHasEnd())
								end = section.getEnd();
							else if (sectionindex < numSections - 1)
							{
								TableSection next = sections.Get(sectionindex + 1);
								end = next.getStart();
							}
							else
							{
								end = timeVector[timeVector.Count - 1];
							}

							cintervals.Add(CreateInterval(function, start - subtractVal, end - subtractVal));
						}
					}
				}

				// This is reached only when the sections and time column were found; on an early
				// return the previous intervals stay, and finally turns a still-null array into an
				// empty one.
				intervals = new SimpleFunction.Interval[cintervals.Count];
				cintervals.CopyTo(intervals);
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			finally
			{
				l.Unlock();
				if (intervals == null)
				{
					intervals = new SimpleFunction.Interval[0];
				}
			}
		}

		/// <summary>
		/// Falls back to the column of the first section that has any baseline function, and caches
		/// it in actualColumnName.
		/// </summary>
		private string ColumnName
		{
			get
			{
				if (columnName != null)
					return columnName;

				if (actualColumnName == null)
				{
					TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(table, false);
					if (sections != null)
					{
						int numSections = sections.getNumSections();
						for (int sectionindex = 0; sectionindex < numSections; sectionindex++)
						{
							TableSection section = sections.Get(sectionindex);
							BaselineFunction[] functions = section.getBaselineFunctions(table);
							if (functions != null && functions.Length > 0)
							{
								actualColumnName = functions[0].getColumnName();
								break;
							}
						}
					}
				}
				return actualColumnName;
			}
		}

		/// <summary>
		/// An origin set through its property wins; otherwise the table info "timeOrigin" is used
		/// for both X and Y; failing that, X comes from the first "time" value and Y from the first
		/// value of the y column.
		/// </summary>
		protected void AcquireTimeOrigin()
		{
			try
			{
				bool gotXOrigin = false;
				if (!timeOriginXSet)
					timeOriginX = 0.0;
				if (!timeOriginYSet)
					timeOriginY = 0.0;
				DataSet info = table.getInfo();
				if (info != null && info.exists("timeOrigin"))
				{
					double timeOrigin = info.getRawTime("timeOrigin");
					if (!timeOriginXSet)
						timeOriginX = timeOrigin;
					if (!timeOriginYSet)
						timeOriginY = timeOrigin;
					gotXOrigin = true;
				}

				if (!gotXOrigin)
				{
					using (AcquiredLock l = table.lockNonRecursive(LockType.READ))
					{
						IDoubleVector timeVector = table.getDoubleColumn("time");
						string columnName = ColumnName;
						IDoubleVector yVector = table.getDoubleColumn(columnName);
						if (!timeOriginXSet && timeVector.Count > 0)
							timeOriginX = timeVector[0];
						if (!timeOriginYSet && yVector.Count > 0)
							timeOriginY = yVector[0];
					}
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		private void Rebuild()
		{
			// The change count is stored first so that RebuildIfNeeded can compare against the
			// table state this rebuild reads.
			m_numTableChanges = table.NumChanges;
			AcquireTimeOrigin();
			BuildIntervals();
			m_needRebuild = false;
		}

		private void RebuildIfNeeded()
		{
			if (m_needRebuild || m_numTableChanges != table.NumChanges)
				Rebuild();
		}

		public bool SubtractTimeOriginX
		{
			get
			{
				return shouldSubtractTimeOriginX;
			}
			set
			{
				shouldSubtractTimeOriginX = value;
				// Setters only mark the function dirty; the rebuild waits for the next Lock or
				// hasBaselineFunctions.
				m_needRebuild = true;
			}
		}

		public bool SubtractTimeOriginY
		{
			get
			{
				return shouldSubtractTimeOriginY;
			}
			set
			{
				shouldSubtractTimeOriginY = value;
				m_needRebuild = true;
			}
		}

		public double TimeOriginX
		{
			get
			{
				return timeOriginX;
			}
			set
			{
				timeOriginX = value;
				timeOriginXSet = true;
				m_needRebuild = true;
			}
		}

		public double TimeOriginY
		{
			get
			{
				return timeOriginY;
			}
			set
			{
				timeOriginY = value;
				timeOriginYSet = true;
				m_needRebuild = true;
			}
		}

		private int m_numTableChanges;
		private bool m_needRebuild;

		public override void Lock()
		{
			// The base lock is taken before rebuilding, so the intervals are replaced while the
			// function is locked.
			base.Lock();
			RebuildIfNeeded();
		}

		/// <summary>
		/// Indicates whether there are any baseline functions in the interval.
		/// </summary>
		/// <returns>True if there are baseline functions in the interval, otherwise false.</returns>
		public bool hasBaselineFunctions()
		{
			RebuildIfNeeded();

			return intervals.Length > 0;
		}

		/// <summary>
		/// When SubtractTimeOriginX is set, start and end arrive already shifted by timeOriginX.
		/// </summary>
		protected abstract Interval CreateInterval(BaselineFunction function, double start, double end);

		#region IIntegratableFunction Members

		public abstract double integrate(double from, double to, bool ignoreGaps);

		#endregion
	}
}
