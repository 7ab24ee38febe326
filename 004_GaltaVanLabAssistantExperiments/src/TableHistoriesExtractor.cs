/*
 * Merges several source history tables into one destination table whose rows share a single time
 * axis. The constructor builds one ColumnState buffer per extracted source column, and Start
 * builds them again. Start then seeds those buffers from existing history, subscribes to each
 * source table and starts a reducer on the destination. Each append notification copies new rows
 * into the buffers and calls transferToDestination, which repeatedly picks the earliest time that
 * every column can bracket, interpolates one value per column there and adds the row. All buffers
 * share sourceColumns as their lock, and flushTill keeps them trimmed to a window behind the
 * newest data, while shifts requested during delayed appending can be queued and applied once the
 * affected samples are processed.
 */
using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using System.Collections;

namespace GaltaVan.LabAssistant.Experiments {

	public class TableHistoriesExtractor : ExperimentTableBuilder, IDoubleHistoryExtractor {
		public TableHistoriesExtractor( 
			SourceHistory[] sourceHistories, 
			TableValue dst, 
			string[] destColumnKeys,
			bool flushDestination,
			SequentialWorker sequentialWorker 
		) : base( dst, flushDestination, sequentialWorker ) {
			this.sourceHistories	= sourceHistories;
			this.destColumnKeys		= destColumnKeys;
			// sourceHistories and destColumnKeys must be assigned before this call because
			// prepareDestination reads both; destColumnKeys is indexed in parallel with
			// sourceHistories.
			prepareDestination();
		}

		/// <summary>
		/// Per-column buffer: timeVector, connectionVector and dataVector grow and shrink together,
		/// so one index refers to the same sample in all three.
		/// </summary>
		protected class ColumnState : ExperimentTableBuilder.ColumnData {
			/// <summary>
			/// Its concrete type follows the source column type chosen in prepareDestination; it
			/// stays null for any other type id.
			/// </summary>
			public IPrimitiveVector		dataVector					= null;
			public ArrayDoubleVector	timeVector					= new ArrayDoubleVector();
			public ArrayBoolVector		connectionVector			= new ArrayBoolVector();
			/// <summary>
			/// Set when a disconnected sample with a queued shift is trimmed or rewritten;
			/// transferToDestination then applies and drops that column's queued shifts.
			/// </summary>
			public bool					hasPurgedDisconnect			= false;

			public TableValue			sourceTable					= null;
			public string				sourceKey					= null;
			public string				sourceTimeKey				= null;
		}

		/// <summary>
		/// A shift queued by Shift with linger set; indexColumn is a destination column index where
		/// 0 is the time column, so sourceColumns[i] matches i+1.
		/// </summary>
		private class PendingShift {
			internal int indexColumn;
			internal double shift;

			internal PendingShift( int indexColumn, double shift ) {
				this.indexColumn	= indexColumn;
				this.shift			= shift;
			}
		}


		/// <summary>
		/// Counts every key the enumerator yields, the time column included.
		/// </summary>
		private static int countColumns( TableValue srcHistory ) {
			int count = 0;
			KeyEnumerator enmr = srcHistory.enumerateKeys();
			while( enmr.hasMoreKeys() ) { enmr.nextKey(); count ++; }
			return count;
		}

		SourceHistory[] sourceHistories;
		string[] destColumnKeys;
		ColumnData timeColumn;
		ColumnState[] sourceColumns;
		/// <summary>
		/// The reducer and the subscribers exist only between Start and Stop.
		/// </summary>
		ITableReducerInterface reducer = null;
		private Subscriber[] subscribers  = null;

		/// <summary>
		/// Entries are added and removed under the pendingShifts lock; the list is also read under
		/// the sourceColumns lock.
		/// </summary>
		private ArrayList pendingShifts = new ArrayList();

		/// <summary>
		/// Time of the last row added; starting at negative infinity lets the first candidate pass
		/// every threshold.
		/// </summary>
		double timeLastAddedPoint = double.NegativeInfinity;
		
		/// <summary>
		/// Newest time seen in any appended source row; until the first one arrives, the window
		/// limit is not applied.
		/// </summary>
		bool hasTimeMostRecentData = false;
		double timeMostRecentData = 0;
		/// <summary>
		/// Buffers keep roughly this much history, in the units of the time column, behind the
		/// newest data; older samples are trimmed by flushTill.
		/// </summary>
		const double LOCAL_HISTORY_WINDOW_WIDTH = 120;

		/// <summary>
		/// Reused row buffer: slot 0 holds the time and slot i+1 holds the value for
		/// sourceColumns[i].
		/// </summary>
		object[] line;
		private void prepareDestination() {
			// The time column comes first, so destination column indices are offset by one from
			// sourceColumns.
			timeColumn			= BuildTimeColumn();
			System.Collections.Generic.List< ColumnState > columnCollector		= new System.Collections.Generic.List< ColumnState >();
			for( int idxSrc=0; idxSrc<sourceHistories.Length; idxSrc++ ) {
				TableValue srcHistory			= sourceHistories[idxSrc].Table;
				string timeKey				= findTimeColumn( srcHistory );
				// A source for which findTimeColumn returns null contributes no columns.
				if( timeKey == null ) continue;
				string srcColumnKey			= sourceHistories[idxSrc].KeyColumn;
				string dstColumnKey			= destColumnKeys[idxSrc];
				// With a key column set, only that column is taken; otherwise every non-time
				// column of the source is taken.
				if( srcColumnKey != null ) {
					ColumnState s = new ColumnState();
					extractColumnData( srcHistory, srcColumnKey, s );
					s.sourceKey = srcColumnKey;							
					s.sourceTable = srcHistory;
					s.sourceTimeKey = timeKey;
					// A configured destination key replaces the key set by extractColumnData.
					if( dstColumnKey != null ) s.key = dstColumnKey;
					// DOUBLE and TIME are both buffered as doubles; any other type id leaves
					// dataVector null.
					switch( srcHistory.getColumnTypeId( srcColumnKey ) ) {
						case TableValue.TYPE_DOUBLE	:
						case TableValue.TYPE_TIME	: s.dataVector = new ArrayDoubleVector(); break;
						case TableValue.TYPE_STRING	: s.dataVector = new StringVector(); break;
						case TableValue.TYPE_BOOLEAN	: s.dataVector = new ArrayBoolVector(); break;
					}
					columnCollector.Add( s );
				} else {
					KeyEnumerator enmr		= srcHistory.enumerateKeys();
					while( enmr.hasMoreKeys() ) {
						string columnKey	= enmr.nextKey();
						if( columnKey.Equals( timeKey ) ) continue;
						ColumnState s = new ColumnState();
						extractColumnData( srcHistory, columnKey, s );
						s.sourceKey = columnKey;
						s.sourceTable = srcHistory;
						s.sourceTimeKey = timeKey;
						if( dstColumnKey != null ) s.key = dstColumnKey;
						switch( srcHistory.getColumnTypeId( columnKey ) ) {
							case TableValue.TYPE_DOUBLE	: {
								s.dataVector = new ArrayDoubleVector();
								break;
							}
							// Time columns are buffered as doubles so they can be interpolated.
							case TableValue.TYPE_TIME	: {
								s.dataVector = new ArrayDoubleVector();
								break;
							}
							case TableValue.TYPE_STRING	: {
								s.dataVector = new StringVector();
								break;
							}
							case TableValue.TYPE_BOOLEAN	: {
								s.dataVector = new ArrayBoolVector();
								break;
							}
						}
						columnCollector.Add( s );
					}
				}
			}
			// The order of sourceColumns fixes the column order of every row written later.
			sourceColumns		= columnCollector.ToArray();
			ColumnData[] columns	= new ColumnData[ 1 + columnCollector.Count ];
			int x = 0;
			columns[ x++ ]		= timeColumn;
			for( int i=0; i<columnCollector.Count; i++ ) 
				columns[ x++ ]	= sourceColumns[ i ];
			line = new object[ columns.Length ];
			prepareDestination( columns );
		}

		public void Start( AbsTime startTime ) {
			// Replaces every ColumnState with a new, empty one, so seeding starts from empty
			// buffers.
			prepareDestination();
			bool dstIsEmpty = true;
			// The write lock keeps the destination stable while its last time is read and its last
			// connection flag is changed.
			using( AcquiredLock dstLock = DstTable.lockNonRecursive( LockType.WRITE ) ) {
				IDoubleVector dstTimes		= DstTable.getTimeColumn( timeColumn.key );
				if( dstTimes.Count > 0 ) {
					dstIsEmpty = false;
					// Resuming never goes back before the destination's last row: with a last row
					// at 50 and a requested start of 40, copying starts at 50.
					if( startTime.Valid ) startTime = AbsTime.FromDouble( Math.Max( dstTimes.lastElement(), startTime.ToDouble() ) );
					else                  startTime = AbsTime.FromDouble( dstTimes.lastElement() );
					IBoolVector connections			= DstTable.getConnectionColumn();
					// Clears the connection flag of the last existing destination row before new
					// rows follow it.
					connections[ connections.Count-1 ] = false;
				}
			}

			for( int idxSrc=0; idxSrc<sourceColumns.Length; idxSrc++ ) {
				ColumnState s			= sourceColumns[ idxSrc ];
				TableValue srcHistory	= s.sourceTable;
				IDoubleVector srcTimeCol	= srcHistory.getTimeColumn( s.sourceTimeKey );

				int indexStart;
				// Without a valid start time, indexStart is the row count, which lies past the
				// last source row.
				if( startTime.Valid ) indexStart				= getStartIndex( srcTimeCol, startTime.ToDouble() );
				else indexStart = srcTimeCol.Count;
				if( !dstIsEmpty && indexStart < srcTimeCol.Count && srcTimeCol[ indexStart ] == startTime.ToDouble() ) {
					indexStart++; //Dont retrieve the endpoint info if we have already start in our table. But we need the endpoint to create an interpolated line (we want to display lines, thats why.)
				}
				int typeId = s.typeId;
				// Data, connection and time columns are copied from the same start index, so the
				// three buffers stay aligned.
				if( indexStart >= 0 ) {
					switch( typeId ) {
						case (int)SourceHistory.STOREDTYPE.DOUBLE: {
							IDoubleVector srcDataCol	= srcHistory.getDoubleColumn( s.sourceKey );
							IDoubleVector dstDataCol	= (IDoubleVector) s.dataVector;
								
							copyColumn( srcDataCol, dstDataCol, indexStart );
							break;
						}
						case (int)SourceHistory.STOREDTYPE.DATETIME: {
							IDoubleVector srcDataCol	= srcHistory.getTimeColumn( s.sourceKey );
							IDoubleVector dstDataCol	= (IDoubleVector) s.dataVector;
								
							copyColumn( srcDataCol, dstDataCol, indexStart );
							break;
						}
						case (int)SourceHistory.STOREDTYPE.STRING: {
							StringVector srcDataCol		= srcHistory.getStringColumn( s.sourceKey );
							StringVector dstDataCol		= (StringVector) s.dataVector;
								
							copyColumn( srcDataCol, dstDataCol, indexStart );
							break;
						}
						case (int)SourceHistory.STOREDTYPE.BOOL: {
							IBoolVector srcDataCol		= srcHistory.getBooleanColumn( s.sourceKey );
							IBoolVector dstDataCol		= (IBoolVector) s.dataVector;

							copyColumn( srcDataCol, dstDataCol, indexStart );
							break;
						}
					}
					IBoolVector srcConColumn	= srcHistory.getConnectionColumn();
					IBoolVector dstConColumn	= s.connectionVector;
					copyColumn( srcConColumn, dstConColumn, indexStart );
					IDoubleVector dstTimeColumn = s.timeVector;
					copyColumn( srcTimeCol, dstTimeColumn, indexStart );
				}
			}

			// The reducer works on the destination's "time" column and is created only after the
			// buffers are seeded.
			this.reducer	= TableReducerManager.CreateTableReducer( DstTable, "time", ExperimentTableReducer2.RegisteredReducer );
			this.reducer.Start();
			// There is one subscriber per source history, and each one filters notifications to
			// its own table.
			subscribers		= new Subscriber[ sourceHistories.Length ];
			for( int x=0; x<sourceHistories.Length; x++ ) {
				subscribers[ x ]	= new Subscriber( this, sourceHistories[ x ].Table );
				subscribers[ x ].Start();
			}
		}

		/// <summary>
		/// Subscribers only set a flag here, and each one unsubscribes on its next notification; a
		/// second Stop does nothing because both fields are nulled.
		/// </summary>
		public void Stop() {
			if( subscribers != null ) {
				for( int i=0; i<subscribers.Length; i++ )
					subscribers[ i ].Stop();
				subscribers		= null;
			}
			if( reducer != null ) reducer.Stop();
			reducer			= null;
		}

		/// <summary>
		/// Receives change notifications from one source table and feeds its rows into the owner's
		/// buffers.
		/// </summary>
		private class Subscriber : ValueSubscriberAdapter {
			private TableHistoriesExtractor owner;
			private TableValue srcTable;
			private bool shouldStop					= false;

			internal Subscriber( TableHistoriesExtractor owner, TableValue srcTable ) {
				this.owner		= owner;
				this.srcTable	= srcTable;
			}

			internal void Start() {
				srcTable.subscribe( this );
			}

			internal void Stop() {
				shouldStop		= true;
			}

			/// <summary>
			/// Stopping is lazy: the first notification after Stop unsubscribes and ignores the
			/// change.
			/// </summary>
			public override void valueChanged( Value value, ValueChange change, AbsTime time ) {
				if( shouldStop ) {
					srcTable.unSubscribe( this );
					return;
				}
				if( value != srcTable ) return;
				TableValue.TableValueChange c = (TableValue.TableValueChange) change;
				// Appends copy new rows; any other change is only checked for a disconnect of the
				// source.
				if( c.getModificationType() == TableValue.MODIFICATION_APPEND ) {
					// sourceColumns is the shared lock for all buffer access, and
					// transferToDestination takes it again inside this block, which C# monitors
					// allow.
					lock( owner.sourceColumns ) {
						try {
							foreach( ColumnState s in owner.sourceColumns ) {
								if( s.sourceTable != srcTable ) continue;
								IDoubleVector oldTimes			= srcTable.getTimeColumn( s.sourceTimeKey );
								IBoolVector oldConnections		= srcTable.getConnectionColumn();
								int oldColumnHeight				= srcTable.getHeight();
								// Rows from the first changed index to the current height are read
								// once for each column taken from this table.
								for( int index=c.getIndexFirstChangedValue(); index<oldColumnHeight; index++ ) {
									double t					= oldTimes[ index ];
									IDoubleVector cTimes		= s.timeVector;
									// Rows not newer than the last buffered time are skipped,
									// which keeps each timeVector strictly increasing even when a
									// notification repeats rows.
									if( cTimes.Count > 0 && t <= cTimes[ cTimes.Count-1 ] ) continue;
									cTimes.Add( t );
									s.connectionVector.Add( oldConnections[ index ] );
									switch( s.typeId ) {
										case (int)SourceHistory.STOREDTYPE.DATETIME:
										case (int)SourceHistory.STOREDTYPE.DOUBLE: {
											IDoubleVector oldDataCol		= srcTable.getDoubleColumn( s.sourceKey );
											IDoubleVector dstDataCol		= (IDoubleVector) s.dataVector;
											dstDataCol.Add( oldDataCol[ index ] );
											break;
										}
										case (int)SourceHistory.STOREDTYPE.STRING: {
											StringVector oldDataCol		= srcTable.getStringColumn( s.sourceKey );
											StringVector dstDataCol		= (StringVector) s.dataVector;
											dstDataCol.Add( oldDataCol[ index ] );
											break;
										}
										case (int)SourceHistory.STOREDTYPE.BOOL: {
											IBoolVector oldDataCol		= srcTable.getBooleanColumn( s.sourceKey );
											IBoolVector dstDataCol		= (IBoolVector) s.dataVector;
											dstDataCol.Add( oldDataCol[ index ] );
											break;
										}
									}
									// Tracks the newest time across all sources; this value drives
									// the trimming window in transferToDestination.
									if( !owner.hasTimeMostRecentData || t > owner.timeMostRecentData ) {
										owner.timeMostRecentData	= t;
										owner.hasTimeMostRecentData	= true;
									}
								}
								
							}
							// Every append, even one that added nothing, triggers an attempt to
							// emit rows.
							owner.transferToDestination();
						} catch( DataSetException e ) {
							// A DataSetException raised while copying or emitting is caught here
							// and handed to Unexpected.exception.
							Unexpected.exception( e );
						}
					}
				} else {
					IBoolVector 	con		= srcTable.getConnectionColumn();
					bool disconnect	= false;
					// An empty connection column or a false last flag counts as a disconnect; the
					// last buffered sample of each matching column is then marked disconnected.
					if( con.Count == 0 ) disconnect	= true;
					else if( !con[ con.Count-1 ] ) disconnect = true;

					if( disconnect ) {
						lock( owner.sourceColumns ) {
							foreach( ColumnState s in owner.sourceColumns ) {
								if( s.sourceTable != srcTable ) continue;
								if( s.connectionVector.Count > 0 )
									s.connectionVector[ s.connectionVector.Count-1 ] = 
										false;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Trims each buffer to the samples after tillTime plus the last sample at or before it,
		/// which is kept as the left anchor for interpolation. With times [1,2,3,5] and tillTime 3,
		/// idxLastPast is 2, so 1 and 2 are removed and 3 stays; when only one sample is at or
		/// before tillTime, nothing is removed.
		/// </summary>
		private void flushTill( double tillTime ) {
			for( int idxInfo=0; idxInfo < sourceColumns.Length; idxInfo ++ ) {
				ColumnState info			= sourceColumns[ idxInfo ];
				IDoubleVector timeVector	= info.timeVector;
				int idxLastPast				= -1;
				while( idxLastPast+1 < timeVector.Count && timeVector[ idxLastPast+1 ] <= tillTime ) idxLastPast++;
				int count					= idxLastPast;
				if( count < 0 || count == 0 ) continue;
				// Before samples are dropped, a disconnected one in this column with a queued
				// shift sets hasPurgedDisconnect, so the shift is still applied later.
				for( int x=0; x<count; x++ ) {
					if( !info.connectionVector[ x ] ) {
						for( int i=0; i<pendingShifts.Count; i++ ) {
							PendingShift s	= (PendingShift) pendingShifts[ i ];
							if( s.indexColumn == idxInfo+1 ) info.hasPurgedDisconnect = true;
						}
					}
				}
				timeVector.removeElements( 0, count );
				info.connectionVector.removeElements( 0, count );
				// The data buffer is trimmed by the same count so it stays aligned with the time
				// and connection buffers.
				switch( info.typeId ) {
					case (int)SourceHistory.STOREDTYPE.DATETIME:
					case (int)SourceHistory.STOREDTYPE.DOUBLE: {
						IDoubleVector dataVector		= (IDoubleVector) info.dataVector;
						dataVector.removeElements( 0, count );
						break;
					}
					case (int)SourceHistory.STOREDTYPE.STRING: {
						StringVector dataVector		= (StringVector)  info.dataVector;
						dataVector.removeElements( 0, count );
						break;
					}
					case (int)SourceHistory.STOREDTYPE.BOOL: {
						IBoolVector dataVector	= (IBoolVector) info.dataVector;
						dataVector.removeElements( 0, count );
						break;
					}
				}
			}
		}

		/// <summary>
		/// Emits rows until some column lacks the data to bracket the next time; every exit is a
		/// return from inside the loop.
		/// </summary>
		private void transferToDestination() {
			lock( sourceColumns ) {
				while( true ) {
					// The threshold is the later of the last added time and the window edge: a
					// last added time of 10 and newest data at 200 give max(10, 80) = 80.
					double thresholdTime		= timeLastAddedPoint;
					if( hasTimeMostRecentData ) thresholdTime = 
						Math.Max( thresholdTime, timeMostRecentData - LOCAL_HISTORY_WINDOW_WIDTH );
					flushTill( thresholdTime );
					double thresholdTime2		= thresholdTime;
					// thresholdTime2 rises to the latest first sample among the columns, so the
					// chosen time lies inside every buffer; an empty buffer stops emission.
					for( int i=0; i<sourceColumns.Length; i++ ) {
						ColumnState c			= sourceColumns[ i ];
						IDoubleVector timeVector	= c.timeVector;
						if( timeVector.Count == 0 ) return;
						double t				= timeVector[ 0 ];
						if( t > thresholdTime2 ) thresholdTime2 = t;
					}
					double timeNextDatapoint			= double.NaN;
					bool timeNextDatapoint_set		= false;
					// Each column proposes its first sample after thresholdTime and not before
					// thresholdTime2, and the earliest proposal becomes the row time; a column
					// with no such sample returns and waits for more data.
					for( int idxCurves=0; idxCurves<sourceColumns.Length; idxCurves ++ ) {
						ColumnState c			= sourceColumns[ idxCurves ];
						IDoubleVector timeVector	= c.timeVector;
						if( timeVector.Count == 0 ) return;
						int idxDatapoint		= 0;
						while( timeVector[ idxDatapoint ] <= thresholdTime || timeVector[ idxDatapoint ] < thresholdTime2 ) {
							idxDatapoint ++;
							if( idxDatapoint >= timeVector.Count ) return;
						}
						double t				= timeVector[ idxDatapoint ];
						if( !timeNextDatapoint_set || t < timeNextDatapoint ) {
							timeNextDatapoint	= t;
							timeNextDatapoint_set	= true;
						}
					}
					//Check if we have points 'left' of timeNextDatapoint. If so, then return
					for( int i=0; i<sourceColumns.Length; i++ ) {
						ColumnState c			= sourceColumns[ i ];
						IDoubleVector timeVector		= c.timeVector;
						// Every column needs a sample at or after the row time to interpolate
						// from; otherwise emission waits.
						if( timeVector[ timeVector.Count-1 ] < timeNextDatapoint ) return;
						else if( timeVector[ 0 ] > timeNextDatapoint ) {
							System.Console.WriteLine( "TableHistoriesExtractor: Internal error - I thought I made sure I had a history" );
							return;
						}
					}

					int lineIndex			= 0;
					line[ lineIndex++ ]		= timeNextDatapoint;
					bool notifyTable		= true;
					bool skipDisplaying		= false;
					for( int idxCurves=0; idxCurves<sourceColumns.Length; idxCurves ++, lineIndex ++ ) {
						ColumnState c			= sourceColumns[ idxCurves ];
						IDoubleVector timeVector		= c.timeVector;

						// indexNext is the first sample at or after the row time; indexPrev equals
						// it on an exact hit and is otherwise the sample before it.
						int indexNext			= 0; 
						while( timeVector[ indexNext ] < timeNextDatapoint ) {
							indexNext ++;
							if( indexNext >= timeVector.Count ) {
								System.Console.WriteLine( "TableHistoriesExtractor:Internal error - indexNext >= timeVec.Count" );
								return;
							}
						}

						int indexPrev			= timeVector[ indexNext ] > timeNextDatapoint ? indexNext-1 : indexNext;
						if( indexPrev < 0 || timeVector[ indexPrev ] > timeNextDatapoint ) {
							System.Console.WriteLine( "TableHistoriesExtractor:Internal error - timeVec[ indexPrev ] < timeNextDatapoint" );
							return;
						}

						//redo allready loaded points (since connection status may have changed)

						for( int i=0; i<=indexPrev; i++ ) {
							// A disconnected sample up to indexPrev with a shift queued for this
							// column gets that shift added to it and to every earlier data sample,
							// and is then marked connected; each matching queued shift is added
							// once.
							if( !c.connectionVector[ i ] ) {
								for( int j=0; j<pendingShifts.Count; j++ ) {
									PendingShift s	= (PendingShift) pendingShifts[ j ];
									if( s.indexColumn == idxCurves+1 ) {
										IDoubleVector dataCol	= (IDoubleVector) c.dataVector;
										for( int x=0; x<=i; x++ ) {
											dataCol[ x ]		= dataCol[ x ] + s.shift;
											c.hasPurgedDisconnect = true;
										}
										c.connectionVector[ i ] = true;
									}
								}
							}
						}
						// Queued shifts for this column are removed and applied to the destination
						// through Shift(int, double) under the pendingShifts lock.
						if( c.hasPurgedDisconnect ) {
							c.hasPurgedDisconnect = false;
							lock( pendingShifts ) {
								int idxShift = 0;
								while( idxShift < pendingShifts.Count ) {
									PendingShift s	= (PendingShift) pendingShifts[ idxShift ];
									if( s.indexColumn == idxCurves+1 ) {
										pendingShifts.RemoveAt( idxShift );
										Shift( s.indexColumn, s.shift );
										notifyTable = true;
									} else idxShift++;
								}
							}
						}
						
						// factorNext weights the earlier sample: samples at 10 (value 4) and 20
						// (value 8) with row time 12 give factorNext 0.8 and 4*0.8 + 8*0.2 = 4.8,
						// and an exact hit uses factor 1.
						double factorNext;
						if( indexPrev != indexNext )
							factorNext			= (timeVector[ indexNext ] - timeNextDatapoint) /
													( timeVector[ indexNext ] - timeVector[ indexPrev ] );
						else factorNext			= 1.0;
						double factorPrev	= ( 1 - factorNext );
						switch( c.typeId ) {
							case (int)SourceHistory.STOREDTYPE.DATETIME:
							case (int)SourceHistory.STOREDTYPE.DOUBLE: {
								IDoubleVector dataVector	= (IDoubleVector) c.dataVector;
								line[ lineIndex ]	= dataVector[ indexPrev ] * factorNext +
										( dataVector[ indexNext ] * factorPrev );
								break;
							}
							// Booleans take the earlier sample without interpolation.
							case (int)SourceHistory.STOREDTYPE.BOOL: {
								IBoolVector dataVector	= (IBoolVector) c.dataVector;
								line[ lineIndex ]	= dataVector[ indexPrev ];
								break;
							}
							// Strings are set only on an exact time match; otherwise the cell is
							// null.
							case (int)SourceHistory.STOREDTYPE.STRING: {
								line[ lineIndex ]	= null;
								StringVector dataVector	= (StringVector) c.dataVector;
								if( indexPrev == indexNext )
									line[ lineIndex ]	= dataVector[ indexPrev ];
								break;
							}
						}
					}
					// Row times are expected to increase strictly; a violation is only logged, and
					// the row is still added.
					if( timeNextDatapoint <= timeLastAddedPoint ) {
						System.Console.WriteLine( "WTF? timeNextDatapoint <= timeLastAddedPoint" );
					}
					// Recording the row time moves the next threshold past it, so the next pass
					// selects a later time.
					timeLastAddedPoint		= timeNextDatapoint;
					if( skipDisplaying ) continue;
					addLine( line, notifyTable );
				}
			}
		}

		// Implementation of the IDoubleHistoryExtractor interface

		/// <summary>
		/// Returns the data source of one of the columns.
		/// </summary>
		/// <param name="destColumnKey">The key to one of the destination table columns.</param>
		/// <returns>The data source of the specied column.</returns>
		public TableValue GetSourceTable( String destColumnKey ) {
			ColumnState c = (ColumnState) GetColumnByDestKey( destColumnKey );
			return c.sourceTable;
		}

		/// <summary>
		/// Returns the column key into the source table of one of the result table's columns.
		/// </summary>
		/// <param name="destColumnKey">The key to one of the destination table columns.</param>
		/// <returns>The key of one of the source table's columns.</returns>
		public string GetSourceColumnKey( string destColumnKey ) {
			ColumnState c = (ColumnState) GetColumnByDestKey( destColumnKey );
			return c.sourceKey;
		}


		/// <summary>
		/// Applies delta to one destination column. While appending is delayed, linger queues the
		/// shift until transferToDestination handles that column's disconnected samples; without
		/// linger, it is applied at once. Unknown keys throw ArgumentException.
		/// </summary>
		public void Shift( string dstKey, double delta, bool linger ) {
			if( IsAppenderDelayed ) {
				int i		= FindDestKey( dstKey );
				if( i < 0 ) 
					throw new ArgumentException( "Unknown destination column: \"" + dstKey + "\"" );
				if( linger ) {
					lock( pendingShifts ) pendingShifts.Add( new PendingShift( i, delta ) );
				} else {
					Shift( i, delta );
				}
				return;
			}
		
			// When appending is not delayed, the lookup and the shift run under the destination
			// write lock.
			using( AcquiredLock dstLock = DstTable.lockNonRecursive( LockType.WRITE ) ) {
				int i		= FindDestKey( dstKey );
				if( i < 0 ) 
					throw new ArgumentException( "Unknown destination column: \"" + dstKey + "\"" );
				Shift( i, delta );
			}

		}

	}
}
