/*
 * Writes a table's rows as delimited text, one line per row, by building one Column object per
 * table column according to its type id. Each column appends its cell for a given row into a
 * shared Destination buffer, and that buffer is flushed to a TextWriter after each line.
 * getColumns builds the columns and picks their header names. exportTableRaw holds a read lock on
 * the table while it filters columns by a ColumnSelection array, writes an optional header and
 * loops over the rows. The culture and quote flags are read by the columns through their owner
 * reference at write time, so they must be set before exporting.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Globalization;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant
{
namespace Results
{
	/// <summary>
	/// This class can export a plain text version of a TableValue.
	/// </summary>
	public class PlainExporter {
		// The reference time that should be subtracted from time columns
		private readonly double timeOrigin;
		
		// This decides the decimal separator and so forth.
		// Be careful with German and any other Continental Europe countries,
		// they use , (comma) as the decimal separator...
		private CultureInfo m_cultureInfo=CultureInfo.InvariantCulture;
		
		/// <summary>
		/// Both flags default to false and are passed unchanged to
		/// CSVLineBuilder.EncodeAndSanitizeQuote for every string cell.
		/// </summary>
		private bool m_spellOutQuotedSeparators;
		private bool m_spellOutQuotedQuotes;
		
		/// <summary>
		/// timeOrigin is subtracted from every value in time-typed columns, so a time of 105.0 with
		/// an origin of 100.0 is written as 5.
		/// </summary>
		public PlainExporter(double timeOrigin) {
			this.timeOrigin=timeOrigin;
		}

		public CultureInfo CultureInfo {
			get { return m_cultureInfo; }
			set { m_cultureInfo=value;}
		}

		public bool SpellOutQuotedSeparators {
			get { return m_spellOutQuotedSeparators; }
			set { m_spellOutQuotedSeparators=value; }
		}

		public bool SpellOutQuotedQuotes {
			get { return m_spellOutQuotedQuotes; }
			set { m_spellOutQuotedQuotes=value; }
		}
		
		#region Column handling
		/// <summary>
		/// key and name are filled in by getColumns after construction. writeEntry appends only the
		/// cell for one row; the caller adds the separators and ends the line.
		/// </summary>
		private abstract class Column {
			internal string key;
			internal int type;
			internal string name;
			
			internal abstract void writeEntry(int line, Destination dest);
			
		}

		private class BooleanColumn : Column {
			internal IBoolVector vector;
			
			internal BooleanColumn(IBoolVector vector) {
				this.vector=vector;
			}
			
			/// <summary>
			/// StringBuilder.Append(bool) writes the text of bool.ToString, which is "True" or
			/// "False".
			/// </summary>
			internal override void writeEntry(int line, Destination dest) {
				dest.stringBuilder.Append(vector[line]);
			}
		}

		private class StringColumn : Column {
			private readonly PlainExporter m_owner;
			internal StringVector vector;
			
			internal StringColumn(PlainExporter owner, StringVector vector) { 
				m_owner=owner;
				this.vector=vector;
			}

			/// <summary>
			/// Every string cell goes through EncodeAndSanitizeQuote with the owner's flags. The
			/// wrapStringsInQuotes argument of exportTableRaw affects only the header names, not
			/// these cells.
			/// </summary>
			internal override void writeEntry(int line, Destination dest) {
				string s=vector[line];
				string outputBuffer=CSVLineBuilder.EncodeAndSanitizeQuote(s,
					m_owner.m_spellOutQuotedQuotes,
					m_owner.m_spellOutQuotedSeparators);
				dest.stringBuilder.Append(outputBuffer);
			}
		}

		/// <summary>
		/// The protected constructor takes a ready vector and is used by TimeColumn. The internal
		/// one looks the column up by key and also reads the table's "time" column. When
		/// subtractBaseline is true, it also loads the table's sections. getColumns always passes
		/// false, so its double columns write raw values.
		/// </summary>
		private class DoubleColumn : Column {
			internal IDoubleVector vector;

			private readonly PlainExporter m_owner;
			
			// For subtraction from baseline:
			private GaltaVan.LabAssistant.DataSets.TableSectionsValue sectionsValue;
			private TableValue table;
			private string yColumnKey;
			private IDoubleVector timeVector;
			
			// For subtraction from baseline, only used if we have subsequently confirmed
			// that the current point is in the same section:
			private GaltaVan.LabAssistant.DataSets.TableSection currSection;
			/// <summary>
			/// Cached bounds of the last matched section, so that consecutive rows inside the same
			/// time range skip the section search.
			/// </summary>
			private double startCurrSection;
			private double endCurrSection;
			private GaltaVan.LabAssistant.DataSets.BaselineFunction currBaselineFunction;
			
			protected DoubleColumn(PlainExporter owner, IDoubleVector vector) {
				m_owner=owner;
				this.vector=vector;
			}
			
			internal DoubleColumn(PlainExporter owner, TableValue table, string key, bool subtractBaseline) {
				m_owner=owner;
				this.table=table;
				this.yColumnKey=key;
				vector=table.getDoubleColumn(key);
				timeVector=table.getTimeColumn("time");
				if(subtractBaseline)
					sectionsValue=GaltaVan.LabAssistant.DataSets.TableSectionsValue.getSectionsFromTable(table, false);	
			}
			
			/// <summary>
			/// NaN is skipped only when excludeUndefined is set, which leaves the cell empty
			/// between separators. Otherwise the value is formatted with the owner's culture, so
			/// 1.5 becomes "1,5" under a culture that uses a comma as the decimal sign.
			/// </summary>
			protected void write(double outputValue, Destination dest) {			
				if(Double.IsNaN(outputValue) && dest.excludeUndefined) {
					// Write nothing
				}
				else {
					dest.stringBuilder.Append(outputValue.ToString(m_owner.m_cultureInfo));
				}
			}

			/// <summary>
			/// With no sections, the raw value is written. Otherwise the row's time picks a section
			/// and that section's baseline is subtracted. For example, a value of 12.0 whose
			/// baseline evaluates to 10.5 at that time is written as 1.5. When there is no matching
			/// section or no baseline function, NaN is written instead.
			/// </summary>
			internal override void writeEntry(int line, Destination dest) {
				double outputValue=vector[line];
				if(sectionsValue != null) {
					// Subtract from baseline. First find the section containing the index.
					double time=timeVector[line];
					// The cache is reused only while the time stays within the inclusive cached
					// bounds; any other time triggers a fresh search.
					if(currSection == null || time<startCurrSection || time>endCurrSection) {
						currSection=null;
						int n=sectionsValue.getNumSections();
						int i;
						for(i=0;i<n; i++) {
							GaltaVan.LabAssistant.DataSets.TableSection section=sectionsValue.Get(i);
							// Both ends are inclusive, and the first matching index wins, so on
							// overlapping sections the lower index is used.
							if(time>=section.getStart() && time<=sectionsValue.getSectionEnd(table, i)) {
								currSection=section;
								break;
							}
						}
					
						if(currSection == null) {
							// No baseline, output nothing
							write(Double.NaN, dest);
							return;
						}
						else {
							// We are in a new section
							startCurrSection=currSection.getStart();
							// After the break, i still holds the matched index, which is needed to
							// ask sectionsValue for that section's end.
							endCurrSection=sectionsValue.getSectionEnd(table, i);
							currBaselineFunction=currSection.getBaselineFunction(table, yColumnKey);
						}
					}
				
					// Now we have the section. Find the function
					if(currBaselineFunction == null) {
						// No baseline, output nothing
						write(Double.NaN, dest);
						return;
					}
					else {
						double baselineValue=currBaselineFunction.evaluate(time);
						double subtractResult=outputValue-baselineValue;
						write(subtractResult, dest);
						return;
					}
				}
				else
					write(outputValue, dest);
			}
			
		}
		
		/// <summary>
		/// Built through the protected base constructor, so sectionsValue stays null and no
		/// baseline subtraction can apply; the write path only subtracts the origin.
		/// </summary>
		private class TimeColumn : DoubleColumn {
			internal double origin;
			
			internal TimeColumn(PlainExporter owner, IDoubleVector vector, double timeOrigin) : base(owner, vector) {
				origin=timeOrigin;
			}

			internal override void writeEntry(int line, Destination dest) {
				double outputValue=vector[line]-origin;
				write(outputValue, dest);
			}
			
		}
		#endregion
		
		/// <summary>
		/// A single buffer is reused across all rows. WriteLine flushes it and sets Length to 0, so
		/// the next row starts empty. excludeUndefined is read by DoubleColumn.write.
		/// </summary>
		private class Destination {
			internal StringBuilder stringBuilder=new StringBuilder();
			internal bool excludeUndefined;
			
			internal void WriteLine(TextWriter textWriter) {
				textWriter.WriteLine(stringBuilder.ToString());
				stringBuilder.Length=0;
			}
		}

		/// <summary>
		/// The extra names are aliases with the same values. NONE leaves out connection info,
		/// AS_COLUMN appends the connection column as the last column, and AS_GAP writes an empty
		/// line between rows that are not connected.
		/// </summary>
		public enum ConnectExport {
			NONE, AS_COLUMN, AS_GAP,
			// The names that the export forms use for the same choices.
			IGNORE = NONE, CONNECT_COLUMN = AS_COLUMN, INSERT_EMPTY = AS_GAP,
			do_not_connect = NONE, separate_collumns = AS_COLUMN, column_with_gaps = AS_GAP
		}

		/// <summary>
		/// getColumnSelection returns these with include set to true. Setting include to false
		/// drops the column with that key in exportTableRaw.
		/// </summary>
		public class ColumnSelection {
			public string key;
			public string name;
			public bool include;
			
			internal ColumnSelection(string key) {
				this.key=key;
			}
		}

		/// <summary>
		/// Type ids 1 to 4 map to double, time, string and boolean columns, and any other id is
		/// skipped. A column's name is its localized name if present, else its quantity, else its
		/// key; the connection column falls back to "connectWithNext" instead of its key. When
		/// includeConnect is true, the connection column is held back and appended last.
		/// </summary>
		private Column[] getColumns(TableValue table, bool includeConnect) {
			ArrayList columnList=new ArrayList();
			Column connectColumn=null;
			KeyEnumerator enumerator=table.enumerateKeys(includeConnect);
			while(enumerator.hasMoreKeys()) {
				string key=enumerator.nextKey();
				string plainName=key;
				bool isConnectColumn=false;
				int typeId=table.getColumnTypeId(key);
				Column col=null;
				switch(typeId) {
					case 4: { // Boolean
						IBoolVector boolColumn=table.getBooleanColumn(key);
						col=new BooleanColumn(table.getBooleanColumn(key));
						// This is a reference comparison, so only the very vector the table
						// reports as its connection column is marked.
						if(boolColumn == table.getConnectionColumn()) {
							isConnectColumn=true;
							plainName="connectWithNext";
						}
						break;
					}
					case 1: // Double
						col=new DoubleColumn(this, table, key, false);
						break;
					case 2: { // Time
						IDoubleVector timeColumn=table.getTimeColumn(key);
						col=new TimeColumn(this, timeColumn, timeOrigin);
						break;
					}
					case 3: // String
						col=new StringColumn(this, table.getStringColumn(key));
						break;
					default:
						// Unknown column type, no column
						break;
				}
				if(col != null) {
					col.key=key;
					String quantity=table.getColumnQuantity(key);
					String localizedName=table.getLocalizedName(key);
					if(localizedName != null)
						col.name=localizedName;
					else if(quantity != null)
						col.name=quantity;
					else
						col.name=plainName;
					if(includeConnect && isConnectColumn)
						connectColumn=col;
					else
						columnList.Add(col);
				}
			}
			if(connectColumn != null)
				columnList.Add(connectColumn);
			
			return (Column[])ArrayUtilities.toArray(columnList, typeof(Column));
		}

		/// <summary>
		/// Returns one entry per column in the order getColumns(table, false) yields them, with
		/// every entry's include set to true.
		/// </summary>
		public ColumnSelection[] getColumnSelection(TableValue table) {
			Column[] columns=getColumns(table, false);
			ColumnSelection[] colSelections=new ColumnSelection[columns.Length];
			for(int i=0;i<colSelections.Length;i++) {
				Column col=columns[i];
				ColumnSelection toAdd=new ColumnSelection(col.key);
				toAdd.name=col.name;
				toAdd.include=true;
				colSelections[i]=toAdd;
			}
			
			return colSelections;
		}

		public void exportTableRaw(TableValue table,
		                           TextWriter textWriter, 
		                           bool includeHeader, 
		                           ConnectExport connectExport,
		                           bool excludeUndefined, 
		                           ColumnSelection[] columnSelection,
		                           string columnSeparator, 
		                           bool wrapStringsInQuotes) {
			// The read lock covers the whole export, including the writes to textWriter, and the
			// using block releases it even if a write throws.
			using(AcquiredLock al=table.lockNonRecursive(LockType.READ)) {
				
				Destination dest=new Destination();
				dest.excludeUndefined=excludeUndefined;
				IBoolVector connectColumn=table.getConnectionColumn();
				Column[] columns=getColumns(table, connectExport == ConnectExport.AS_COLUMN);
				// Filter columns according to selection
				if(columnSelection != null) {
					// The loop walks backwards so that RemoveAt does not shift the indices of
					// columns not yet checked. A column whose key is absent from the selection is
					// kept. A key listed several times is dropped if any of its entries has
					// include set to false.
					int i=columns.Length;
					while(--i >= 0) {
						string key=columns[i].key;
						bool excluded=false;
						for(int j=0;j < columnSelection.Length;j++) {
							ColumnSelection selection=columnSelection[j];
							if(selection.key.Equals(key) && !selection.include)
								excluded=true;
						}
						
						if(excluded)
							columns=ArrayUtilities.RemoveAt(columns, i);
					}
				}
				
				// Names are appended as they are; when wrapStringsInQuotes is set, they are
				// enclosed in double quotes with no encoding applied.
				if(includeHeader) {
					for(int i=0;i < columns.Length;i++) {
						if(i != 0)
							dest.stringBuilder.Append(columnSeparator);
						
						if(wrapStringsInQuotes)
							dest.stringBuilder.Append('"');
						Column col=columns[i];
						dest.stringBuilder.Append(col.name);
						if(wrapStringsInQuotes)
							dest.stringBuilder.Append('"');
					}
					
					dest.WriteLine(textWriter);
				}

				int height=table.getHeight();
				for(int l=0;l < height;l++) {
					// For AS_GAP, an empty buffer is flushed before a row whose previous row is
					// not connected to the next. For example, connection flags true, false, true
					// over three rows give row 0, row 1, an empty line, then row 2.
					if(connectExport == ConnectExport.AS_GAP && l > 0) {
						if(!connectColumn[l-1])
							dest.WriteLine(textWriter);
					}
					
					for(int c=0;c < columns.Length;c++) {
						Column col=columns[c];
						if(c != 0)
							dest.stringBuilder.Append(columnSeparator);
						col.writeEntry(l, dest);
					}
				
					dest.WriteLine(textWriter);
				}
			}
		}

		public void exportTableRaw(TableValue table, 
		                           string destFilename, 
		                           bool includeHeader, 
		                           ConnectExport connectExport,
		                           bool excludeUndefined, 
		                           ColumnSelection[] columnSelection, 
		                           string columnSeparator, 
		                           bool wrapStringsInQuotes) {
			// The false argument makes StreamWriter overwrite any existing file, and the writer is
			// disposed once the export returns.
			using(TextWriter tw=new StreamWriter(destFilename, false)) {
				exportTableRaw(table, tw, includeHeader, connectExport, 
				               excludeUndefined, columnSelection, columnSeparator, 
				               wrapStringsInQuotes);
			}
		}

		/// <summary>
		/// Uses a tab as the column separator and quotes the header names.
		/// </summary>
		public void exportTableRaw(TableValue table, 
		                           string destFilename, 
		                           bool includeHeader, 
		                           ConnectExport connectExport,
		                           bool excludeUndefined, 
		                           ColumnSelection[] columnSelection) {
			exportTableRaw(table, destFilename, includeHeader, connectExport, excludeUndefined, 
			               columnSelection, "\t", true);
		}
	}
}
}
