/*
 * Merges columns from several tables onto one shared x column in a destination table. AddColumn
 * copies each column's type into the destination, empties it, and records that column's x values
 * (minus an offset), connect flags and y data. The addColumn and addTable helpers find the time
 * column automatically, and the event-vector overload first turns the entries into a time/text
 * table. On the first getTable, BuildDestination merges all recorded x vectors with
 * LossyMergeXVectors and writes the merged x and connect columns. It then resamples each recorded
 * column onto the merged x: numeric and time columns by interpolation, text columns by
 * SampleTextColumn.
 */
using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using System.Collections;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Analysis.Tablemath
{
	public class TableMerger : Resampler, IDisposable
	{
		public TableMerger(TableValue destinationTable)
			: base(destinationTable)
		{ }

		public TableMerger() :
			this(new TableValue())
		{
		}

		#region Merging
		/// <summary>
		/// One pending column: its destination name, its source x values already shifted by the
		/// offset, its source connect flags and its source y data, all kept until BuildDestination
		/// runs.
		/// </summary>
		private class AddedColumn
		{
			internal string columnName;
			internal double[] xVec;
			internal bool[] connectVec;
			internal IPrimitiveVector yVec;
		}

		private ArrayList addedColumns = new ArrayList();
		/// <summary>
		/// Set by BuildDestination, so later getTable calls return the table without merging again.
		/// </summary>
		private bool hasBeenBuilt;

		/// <summary>
		/// Walks all sources together. Each round picks one merged x, appends it, and advances
		/// every source past the points at or below it. Within a connected run, a source's next
		/// point may be replaced by a later or earlier x so that merged points are not packed
		/// tighter than about half that source's spacing. The loop stops when every source has
		/// consumed its last point; with no sources, the result is empty.
		/// </summary>
		protected XVectorAndConnect LossyMergeXVectors(IDoubleVector[] xSources, IBoolVector[] connects)
		{
			IDoubleVector mergedXVector = new ArrayDoubleVector();
			IBoolVector mergedConnectVector = new ArrayBoolVector();

			// Each entry is the last consumed index of that source, and -1 means none yet. For -1
			// connectPrev is false, so each source's first point is taken exactly.
			int[] xIndices = new int[xSources.Length];
			double prevX = Double.NegativeInfinity;
			for (int i = 0; i < xIndices.Length; i++)
				xIndices[i] = -1;

			while (true)
			{
				// The smallest unconsumed next x across all sources. It stays PositiveInfinity
				// once every source is exhausted.
				double restrictX = Double.PositiveInfinity;

				/// Find the lowest next-largest x value, which will be the upper boundary for the merged
				/// point value.
				for (int i = 0; i < xSources.Length; i++)
				{
					int xCount = xSources[i].Count;
					int xIndexI = xIndices[i];

					IDoubleVector x = xSources[i];

					if (xIndexI + 1 < xCount)
					{
						double xIP1 = x[xIndexI + 1];
						restrictX = Math.Min(restrictX, xIP1);
					}
				}

				bool allDone = true;
				double minX = Double.PositiveInfinity;
				for (int i = 0; i < xSources.Length; i++)
				{
					int xCount = xSources[i].Count;
					int xIndex = xIndices[i];
					IDoubleVector xVector = xSources[i];

					bool srcDone = false;

					// True when the source connects its last consumed point to the next one and
					// that next one to the point after it, i.e. the next point lies inside a
					// connected run.
					bool connectPrev = xIndex >= 0 && xIndex + 1 < xCount && connects[i][xIndex];
					bool connectNext2 = xIndex + 2 < xCount && connects[i][xIndex + 1];

					if (connectPrev && connectNext2)
					{
						double xPoint = xVector[xIndex + 1];

						double diff = (xVector[xIndex + 1] - xVector[xIndex]);

						// Example: prevX 10 and source spacing 2 give idealX 11. It is used only
						// if the restriction comes no later, so a point within half a spacing of
						// prevX is dropped, and if it is not beyond the point after next.
						double idealX = (prevX + diff / 2);
						if (restrictX > idealX)
						{
							minX = Math.Min(restrictX, minX);
						}
						else if (idealX <= xVector[xIndex + 2])
						{
							minX = Math.Min(idealX, minX);
						}
						else
						{
							minX = Math.Min(xVector[xIndex + 1], minX);
						}
					}
					else if (xIndex + 1 < xCount)
					{
						// At the edge of a run or across a gap, the candidate is the source's
						// exact next point.
						minX = Math.Min(xVector[xIndex + 1], minX);
					}
					else
					{
						srcDone = true;
					}

					if (!srcDone)
						allDone = false;
				}

				if (allDone)
					break;

				double newX = minX;

				mergedXVector.Add(newX);
				// Each new point starts connected; the next round clears the flag if a source
				// crossed an unconnected segment.
				mergedConnectVector.Add(true);

				prevX = newX;

				bool connectChanged = false;
				for (int i = 0; i < xSources.Length; i++)
				{
					IDoubleVector xVector = xSources[i];
					int xCount = xSources[i].Count;
					int currXIndex = xIndices[i];

					int nextXIndex;
					// Advances to the last index whose x is at or below the new x. Example: x
					// values 0, 1, 2 and a new x of 1.5 move the index from 0 to 1.
					for (nextXIndex = currXIndex;
						nextXIndex + 1 < xCount &&
						xVector[nextXIndex + 1] <= prevX;
						nextXIndex++);

					if (nextXIndex > currXIndex)
					{
						int lowIndex = xIndices[i];
						// If a source left a point whose segment is unconnected, the merged
						// segment that ends at the new x is marked unconnected. The count check
						// skips this for the first merged point, which has no predecessor.
						if (lowIndex >= 0 && lowIndex + 1 < connects[i].Count && !connects[i][lowIndex])
							connectChanged = true;

						xIndices[i] = nextXIndex;
					}
				}

				if (connectChanged)
				{
					if (mergedConnectVector.Count > 1)
						mergedConnectVector[mergedConnectVector.Count - 2] = false;
				}
			}

			return new XVectorAndConnect
			{
				xVector = mergedXVector,
				connectVector = mergedConnectVector
			};
		}
		#endregion

		public void SetLocalizedName(string destinationKey, string localizedName)
		{
			destinationTable.setLocalizedName(destinationKey, localizedName);
		}

		/// <summary>
		/// Copies the x column shifted by xOffset and the y column into the destination, choosing
		/// the column kind from the type id: 1 double, 2 time, 3 text, 4 boolean. It also copies
		/// the connection column.
		/// </summary>
		private void setFirstColumn(TableValue table, string yColumnName, string yDestinationColumnName,
			string xColumnName, double xOffset)
		{
			IDoubleVector xSource = table.getDoubleColumn(xColumnName);

			xDestinationColumnName = xColumnName;

			// copy xSource:
			IDoubleVector xDest = null;
			switch (table.getColumnTypeId(xColumnName))
			{
				case 1: // double
					xDest = destinationTable.addDoubleColumn(xDestinationColumnName);
					break;
				case 2: // time
					xDest = destinationTable.addTimeColumn(xDestinationColumnName);
					break;
			}

			for (int i = 0; i < xSource.Count; i++)
				xDest.Add(xSource[i] - xOffset);

			switch (table.getColumnTypeId(yColumnName))
			{
				case 4: // boolean
					{
						IBoolVector yDest = destinationTable.addBooleanColumn(yDestinationColumnName);
						yDest.Set(table.getBooleanColumn(yColumnName));
					}
					break;
				case 1: // double
					{
						IDoubleVector yDest = destinationTable.addDoubleColumn(yDestinationColumnName);
						yDest.Set(table.getDoubleColumn(yColumnName));
					}
					break;
				case 2: // time
					{
						IDoubleVector yDest = destinationTable.addTimeColumn(yDestinationColumnName);
						yDest.Set(table.getTimeColumn(yColumnName));
					}
					break;
				case 3: // text
					{
						StringVector yDest = destinationTable.addStringColumn(yDestinationColumnName);
						yDest.Set(table.getStringColumn(yColumnName));
					}
					break;
			}

			destinationTable.getConnectionColumn().Set(table.getConnectionColumn());
		}

		/// <summary>
		/// The first call, while xDestinationColumnName is null, copies the x column's definition
		/// and clears its data. Every call copies the y column's definition and clears it, so the
		/// destination holds typed empty columns until BuildDestination fills them.
		/// </summary>
		public void AddColumn(TableValue table, string yColumnName,
			string yDestinationColumnName,
			string xColumnName, double xOffset)
		{
			table.checkConnectionColumn();

			if (xDestinationColumnName == null)
			{
				xDestinationColumnName = xColumnName;
				TableValue.CopyColumn(table, xColumnName, destinationTable, xColumnName, true);
				IDoubleVector xDestinationVector = destinationTable.getDoubleColumn(xColumnName);
				xDestinationVector.Clear();
			}

			TableValue.CopyColumn(table, yColumnName, destinationTable, yDestinationColumnName, true);

			AddedColumn addedColumn = new AddedColumn();
			addedColumn.columnName = yDestinationColumnName;
			// The x values are copied into an array and shifted; for example, an offset of 2 turns
			// 10 into 8. The y column is kept as returned by GetColumn and is read only when
			// BuildDestination runs.
			addedColumn.xVec = table.getDoubleColumn(xColumnName).ToArray();
			for (int i = 0; i < addedColumn.xVec.Length; i++)
				addedColumn.xVec[i] -= xOffset;
			addedColumn.connectVec = table.getConnectionColumn().ToArray();
			addedColumn.yVec = table.GetColumn(yColumnName);

			destinationTable.GetColumn(yDestinationColumnName).Clear();

			addedColumns.Add(addedColumn);
		}

		/// <summary>
		/// Uses the column TableInfoDistiller.findTimeColumn returns as x with no offset, and
		/// throws DataSetException when none is found.
		/// </summary>
		public void addColumn(TableValue table, string yColumnName, string yDestinationColumnName)
		{
			TableInfoDistiller.ColumnInfo xCol = TableInfoDistiller.findTimeColumn(table);
			if (xCol == null)
				throw new DataSetException("Could not find an x-column");

			AddColumn(table, yColumnName, yDestinationColumnName, xCol.name, 0);
		}

		public void addColumn(TableValue table, string yColumnName)
		{
			addColumn(table, yColumnName, yColumnName);
		}

		/// <summary>
		/// Adds every column that isInxColumn does not mark as an x column, each under its own
		/// name.
		/// </summary>
		public void addTable(TableValue table)
		{
			KeyEnumerator ke = table.enumerateKeys();
			while (ke.hasMoreKeys())
			{
				string key = ke.nextKey();
				if (!isXColumn(table, key))
					addColumn(table, key);
			}
		}

		/// <summary>
		/// Each entry's "time" and "text" values become one connected row of a temporary table,
		/// which is then added as a text column keyed by time.
		/// </summary>
		public void AddColumn(VectorValue eventVector,
			string yDestinationColumnName)
		{
			TableValue tempTable = new TableValue();
			IDoubleVector timeColumn = tempTable.addTimeColumn("time", "Time");
			StringVector textColumn = tempTable.addStringColumn("text", "Text");
			IBoolVector connectionColumn = tempTable.getConnectionColumn();

			using (eventVector.Lock())
			using (tempTable.lockNonRecursive(LockType.WRITE))
			{
				for (int i = 0; i < eventVector.Count; i++)
				{
					DataSet entry = (DataSet)eventVector[i];
					double time = entry.getRawFloat("time");
					string text = entry.getString("text");

					timeColumn.Add(time);
					textColumn.Add(text);
					connectionColumn.Add(true);
				}
			}

			AddColumn(tempTable, "text", yDestinationColumnName,
				"time", 0);
		}

		private void BuildDestination()
		{
			ArrayDoubleVector[] xVectors = new ArrayDoubleVector[addedColumns.Count];
			ArrayBoolVector[] connectVectors = new ArrayBoolVector[addedColumns.Count];
			for (int i = 0; i < xVectors.Length; i++)
			{
				AddedColumn addedColumn = (AddedColumn)addedColumns[i];
				xVectors[i] = new ArrayDoubleVector(addedColumn.xVec);
				connectVectors[i] = new ArrayBoolVector(addedColumn.connectVec);

				/// Clear the data structures.
				addedColumn.xVec = null;
				addedColumn.connectVec = null;
			}

			XVectorAndConnect destX = LossyMergeXVectors(xVectors, connectVectors);

			IDoubleVector x = destinationTable.getDoubleColumn(xDestinationColumnName);
			x.Set(destX.xVector);

			IBoolVector connect = destinationTable.getConnectionColumn();
			connect.Set(destX.connectVector);

			for (int i = 0; i < addedColumns.Count; i++)
			{
				AddedColumn addedColumn = (AddedColumn)addedColumns[i];

				// Dispatches on the destination column's type id; boolean columns (id 4) reach the
				// default case and throw.
				switch (destinationTable.getColumnTypeId(addedColumn.columnName))
				{
					case 1: // double
					case 2: // time
						IDoubleVector newData = interpolate((IDoubleVector)addedColumn.yVec,
							xVectors[i], connectVectors[i],
							destX.xVector);
						IDoubleVector dest = destinationTable.getDoubleColumn(addedColumn.columnName);
						dest.Set(newData);
						break;
					case 3: // text
						{
							StringVector newData2 = SampleTextColumn((StringVector)addedColumn.yVec,
								xVectors[i], connectVectors[i],
								destX.xVector);
							StringVector dest2 = destinationTable.getStringColumn(addedColumn.columnName);
							dest2.Set(newData2);
							break;
						}
					default:
						throw new GaltaVan.Util.InternalErrorException("Unknown type");
				}
			}

			hasBeenBuilt = true;
		}

		/// <summary>
		/// Builds only on the first call, but unlocks the destination on every call.
		/// </summary>
		public TableValue getTable()
		{
			if (!hasBeenBuilt)
				BuildDestination();

			UnlockDestination();

			return destinationTable;
		}

		public void Dispose()
		{
			UnlockDestination();
		}
	}
}
