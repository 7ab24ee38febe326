/*
 * Static helpers for TableValue tables: reading and writing a time origin stored in the table's
 * info data set, building a time-shifted copy of a table, and subtracting one column from another
 * after merging both onto a common time column. Each builder fills a new table while holding that
 * table's lock, then returns it.
 */
using GaltaVan.LabAssistant.Analysis.Tablemath;

using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
	public class PrimitiveTableOps
	{
		public static DoubleEx GetTimeOrigin( TableValue table )
		{
			DataSet info = table.Info;

			// A missing info set and a missing timeOrigin key both yield DoubleEx.Undefined rather
			// than an error.
			if( info == null )
			{
				return DoubleEx.Undefined;
			}
			if( !info.exists( "timeOrigin" ) )
			{
				return DoubleEx.Undefined;
			}
			return info.GetFloat( "timeOrigin" );
		}
		public static void SetTimeOrigin( TableValue table, DoubleEx timeOrigin )
		{
			DataSet info = table.createInfo( );
			info.setFloat( "timeOrigin", timeOrigin );
		}

		/// <summary>
		/// WARNING! Presently a complete copy is performed!
		/// </summary>
		public static TableValue ShiftTime( TableValue op, double timeShift )
		{
			TableValue destTable = new TableValue( );

			using( AcquiredLock destLock = destTable.lockNonRecursive( 3 ) )
			{
				IDoubleVector srcTime = op.getTimeColumn( "time" );

				IDoubleVector destTime = destTable.addTimeColumn( "time", "Time" );
				foreach( string key in op.GetKeys( false ) )
				{
					if( key == "time" ) continue;
					TableValue.CopyColumn( op, key, destTable, key, true );
				}

				IBoolVector connSrc = op.getConnectionColumn( );
				IBoolVector connDest = destTable.getConnectionColumn( );
				connDest.Set( connSrc );
				// Times are appended only after the other columns and the connection flags have
				// been copied, each moved by timeShift; for example, 0, 1, 2 with a shift of 5
				// become 5, 6, 7.
				for( int i = 0; i < srcTime.Count; i++ )
				{
					destTime.Add( srcTime[ i ] + timeShift );
				}
			}
			return destTable;
		}

		public static TableValue Subtract( TableValue op1, string columnKey1, TableValue op2, string columnKey2, string destColumnName, string destLocName, string destQuantity, string destType )
		{
			TableMerger merger = new TableMerger( );

			merger.addColumn( op1, columnKey1, "col1" );
			merger.addColumn( op2, columnKey2, "col2" );

			TableValue srcTable = merger.getTable( );
			IDoubleVector srcTimeVec = srcTable.getTimeColumn( "time" );
			IDoubleVector srcVec1 = srcTable.getDoubleColumn( "col1" );
			IDoubleVector srcVec2 = srcTable.getDoubleColumn( "col2" );
			IBoolVector srcConn = srcTable.getConnectionColumn( );

			TableValue destTable = new TableValue( );
			using( AcquiredLock destLock = destTable.lockNonRecursive( 3 ) )
			{
				IDoubleVector destTimeVec = destTable.addTimeColumn( "time", "Time" );
				IDoubleVector destCol = destTable.addDoubleColumn( destColumnName, destLocName, destQuantity, destType );
				IBoolVector destConn = destTable.getConnectionColumn( );

				for( int i = 0; i < srcTimeVec.Count; i++ )
				{
					double val1 = srcVec1[ i ];
					double val2 = srcVec2[ i ];
					double diff = val1 - val2;
					// Rows whose difference fails DoubleUtilities.IsValid are dropped, and the
					// last kept row's connection is cleared so nothing joins across the gap. For
					// example, valid, invalid, valid gives two rows, with the first marked
					// unconnected.
					if( !DoubleUtilities.IsValid( diff ) )
					{
						// Break last connection
						if( destConn.Count > 0 )
						{
							destConn[ destConn.Count - 1 ] = false;
						}
						continue;
					}
					destTimeVec.Add( srcTimeVec[ i ] );
					destCol.Add( diff );
					destConn.Add( srcConn[ i ] );
				}
			}
			return destTable;
		}

		public static TableValue Subtract( TableValue op1, TableValue op2, string columnName )
		{
			// Takes the destination column's name, localized name, quantity and unit from op1's
			// column, then subtracts op2's column of the same name.
			string localizedName = op1.getLocalizedName( columnName );
			string unit = op1.getColumnUnit( columnName );
			string quantity = op1.getColumnQuantity( columnName );
			return Subtract( op1, columnName, op2, columnName, columnName, localizedName, quantity, unit );
		}
	}
}
