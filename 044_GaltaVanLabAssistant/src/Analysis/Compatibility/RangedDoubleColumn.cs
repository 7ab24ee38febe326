/*
 * Presents a live, time-ranged slice of one column of a source table, with an optional constant
 * offset added to each value. The range limits, the x column name and the optional origin are
 * stored in the column's own data set, so the same column can be rebuilt from that data alone. On
 * first use, init reads them back and registers the range values as write-blocked. When those
 * values change, writeBlockedValueChanged recomputes the slice. UpdateRange turns the limits into
 * a start index and a count on the x column, and the indexer maps view indices onto source rows
 * from that start. Source appends and value edits also trigger a recompute before the base class
 * handles them.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
	/// <summary>
	/// This class encapsulates a FunctionalDoubleColumn that represents a ranged view of another column.
	/// </summary>

	public class RangedDoubleColumn : TableSourceFunctionalColumn
	{
		/// <summary>
		/// Keys under which the constructor stores the settings and init reads them back.
		/// </summary>
		private const String xColumnNameKey = "xColumnName";
		private const String rangeStartName = "rangeStart";
		private const String rangeEndName = "rangeEnd";
		private const String timeOriginName = "timeOrigin";

		public RangedDoubleColumn(TableValue source, String xColumnName, String yColumnName, TimeValue rangeStart, TimeValue rangeEnd, TimeValue timeOrigin) : base(source, yColumnName)
		{
			// Add the write block properties before any change notifcation arrives.
			DataSet thisData = getSubclassData();
			thisData.setString(xColumnNameKey, xColumnName);
			thisData.addValue(rangeStart, rangeStartName);
			thisData.addValue(rangeEnd, rangeEndName);

			if (timeOrigin != null)
			{
				thisData.addValue(timeOrigin, timeOriginName);
			}
		}

		/// <summary>
		/// Rebuilds from stored data; the settings are read lazily by init on first access.
		/// </summary>
		public RangedDoubleColumn(DataSet data) : base(data)
		{
			// Nothing to init.
		}

		protected RangedDoubleColumn(RangedDoubleColumn src) : base(src)
		{
		}

		IncrementalVectorScanner incrementalScanner = new IncrementalVectorScanner();

		/// <summary>
		/// Resets to an empty slice first, so a missing x column or a start past the data leaves
		/// the count at 0. Example: a first index of 10 and a last index of 19 give a count of 10.
		/// </summary>
		private void UpdateRange()
		{
			indexStart = -1;
			rangeCount = 0;

			offset = 0.0;

			if (xColumnName != null)
			{
				IDoubleVector xVec = getSource().getDoubleColumn(xColumnName);
				incrementalScanner.setVector(xVec);

				indexStart = incrementalScanner.findFirstHigher(rangeStartVal.GetRaw());
				if (indexStart >= 0)
				{
					int indexEnd = incrementalScanner.findLastLower(rangeEndVal.GetRaw());
					rangeCount = indexEnd + 1 - indexStart;
				}
			}

			if (timeOriginVal != null)
			{
				// The offset is the negated origin; an origin of 100 maps a source value of 130 to
				// 30.
				offset = -(double) timeOriginVal.GetRaw();
			}
		}

		/// <summary>
		/// Sets isInited before the work, so a DataSetException is only reported once and init is
		/// not retried.
		/// </summary>
		private void init()
		{
			// Should be no exceptions here during init.
			isInited = true;
			try
			{
				DataSet thisData = getSubclassData();

				using (thisData.Lock(LockType.READ))
				{
					// Clears earlier registrations so that re-running init does not register the
					// same values twice.
					removeAllWriteBlockValues();
					rangeStartVal = (TimeValue) thisData.getValue(rangeStartName);
					rangeEndVal = (TimeValue) thisData.getValue(rangeEndName);
					addWriteBlockValue(rangeStartVal);
					addWriteBlockValue(rangeEndVal);

					if (thisData.exists(timeOriginName))
					{
						timeOriginVal = (TimeValue) thisData.getValue(timeOriginName);
						addWriteBlockValue(timeOriginVal);
					}

					xColumnName = thisData.getString(xColumnNameKey);
					timeVector = getSource().getTimeColumn(xColumnName);

					UpdateRange();

					// Subscription becomes active only once the column is both initialised and
					// attached to a parent; addValueParent covers the reverse order.
					if (isAdded)
						isSubscribing = true;
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return;
		}

		#region IFunctionalColumn Members

		/// <summary>
		/// Both values are fixed, whatever the source column holds.
		/// </summary>
		public String getColumnType()
		{
			return LabAssistantResources.GetDefaultString("heatFlow");
		}

		public String getColumnUnit()
		{
			return "W";
		}

		#endregion

		/// <summary>
		/// Both Count and the indexer initialise on first use, so either can be the first call.
		/// </summary>
		protected override int Count
		{
			get
			{
				if (!isInited)
					init();

				return rangeCount;
			}
		}

		protected override double this[int index]
		{
			get
			{
				if (!isInited)
					init();

				// Bounds are checked against the slice, not the source; index 0 reads source row
				// indexStart.
				if (index < 0 || index >= rangeCount)
					throw new System.IndexOutOfRangeException();

				IDoubleVector sourceVector = getSourceVector();

				return sourceVector[index + indexStart] + offset;
			}
		}

		/// <summary>
		/// Copies through the protected constructor; on a DataSetException the error is reported
		/// and null is returned.
		/// </summary>
		protected override FunctionalColumn cloneMe()
		{
			try
			{
				return new RangedDoubleColumn(this);
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
				return null;
			}
		}

		protected override void OnAddedToTable(TableValue table, String columnName)
		{
			base.OnAddedToTable(table, columnName);
		}

		protected override void OnRemovedFromTable(TableValue table)
		{
			base.OnRemovedFromTable(table);
		}

		#region Overrides of TableSourceFunctionalColumn
		protected internal override void addValueParent(ValueParent parent)
		{
			base.addValueParent(parent);

			isAdded = true;

			if (isInited)
			{
				isSubscribing = true;
			}
		}

		protected internal override void removeValueParent(ValueParent parent)
		{
			if (isSubscribing)
			{
				isSubscribing = false;
			}
			base.removeValueParent(parent);
		}

		private void ClearCache()
		{
			try
			{
				UpdateRange();
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		protected override void onInitialValue(Value value)
		{ }

		protected override void update()
		{
			// This only happens when time column is important for mapping.
			ClearCache();
		}

		/// <summary>
		/// Both append and value changes recompute the slice because new or edited x values can
		/// move the range edges; a non-owner source also marks the change as thorough.
		/// </summary>
		protected override void sourceChanged(ValueChange change)
		{
			if (!isInited)
				init();

			bool clearCache = false;
			// Do fast update here;
			if (change is TableValue.TableAppendChange)
			{
				clearCache = true; // no cache anyway...

				if (!isOwnerSource())
					setModificationThorough();
			}
			else if (change is TableValue.TableValueChange)
			{
				clearCache = true;

				if (!isOwnerSource())
					setModificationThorough();
			}

			if (clearCache)
			{
				try
				{
					UpdateRange();
				}
				catch (DataSetException e)
				{
					Unexpected.exception(e);
				}
			}

			base.sourceChanged(change);
		}

		/// <summary>
		/// A range limit or the origin changed, so the slice is recomputed under a read lock on the
		/// source and the change is marked as thorough.
		/// </summary>
		protected override void writeBlockedValueChanged(Value value, ValueChange change)
		{
			if (!isInited)
				init();

			using (getSource().Lock(LockType.READ))
			{
				UpdateRange();
				setModificationThorough();
			}
		}

		#endregion

		private IDoubleVector timeVector;

		private String xColumnName;

		private bool isInited;
		private bool isAdded;
		private bool isSubscribing;

		private TimeValue rangeStartVal;
		private TimeValue rangeEndVal;
		private TimeValue timeOriginVal;

		private int indexStart;
		private int rangeCount;

		private double offset;
	}
}
