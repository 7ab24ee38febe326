/*
 * Turns delimited text into typed columns. The text is cut into lines at CR or LF outside double
 * quotes, and each line into fields at the separator outside quotes. The rows are gathered into a
 * rectangular string matrix. Every column holding at least one number becomes a double[] with NaN
 * for its other entries; every other column becomes a string[] with surrounding quotes removed.
 * When the separator or culture is not given, each candidate is parsed in full and PickBestParse
 * keeps one result, which is then turned into a TableValue or a plain double matrix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Util {
	public class CSVParser {
		/// <summary>
		/// Allows signs, parentheses, a decimal point, an exponent and a currency symbol, but not a
		/// thousands separator, so under the invariant culture "1,000" fails and becomes NaN.
		/// </summary>
		private const NumberStyles CSVParseNumberStyle =
			NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
			| NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
			| NumberStyles.AllowParentheses | NumberStyles.AllowDecimalPoint
			| NumberStyles.AllowExponent | NumberStyles.AllowCurrencySymbol;

		private static readonly char[] LineBreakers = new char[] { '\r', '\n' };

		/// <summary>
		/// Scans from startIndex up to, but not including, index. While outside quotes, any quote
		/// opens quoting; once quoting is open, a doubled quote is an escaped quote and a single
		/// one closes it. In the text "a,b",c the comma at position 2 is quoted and the one at
		/// position 6 is not.
		/// </summary>
		private static bool IsCharQuoted(string csvText, int startIndex, int index) {
			int pos = startIndex;
			bool quoted = false;
			while (pos < index) {
				if (!quoted) {
					if (csvText[pos] == '"') {
						quoted = true;
					}
					pos++;
				} else if (csvText[pos] == '"') {
					if (pos + 1 < csvText.Length && csvText[pos + 1] == '"') {
						pos += 2;
					} else {
						quoted = false;
						pos++;
					}
				} else {
					pos++;
				}
			}
			return quoted;
		}

		/// <summary>
		/// Returns the first separator outside quotes, or the text length if there is none. Each
		/// candidate rechecks quoting from startIndex, so no quote state carries between calls.
		/// </summary>
		private static int LocateSeparator(string csvText, int startIndex, string separator) {
			int searchIndex = startIndex;
			while (true) {
				if (searchIndex >= csvText.Length) {
					return csvText.Length;
				}
				int found = csvText.IndexOf(separator, searchIndex);
				if (found < 0) {
					found = csvText.Length;
				}
				if (!IsCharQuoted(csvText, startIndex, found)) {
					return found;
				}
				searchIndex = found + separator.Length;
			}
		}

		private static string[] ParseLine(string csvLine, string separator) {
			List<string> fields = new List<string>();
			int start = 0;
			while (start < csvLine.Length) {
				int end = LocateSeparator(csvLine, start, separator);
				string field = csvLine.Substring(start, end - start);
				fields.Add(field);
				// Once start passes the last separator and reaches the end, the loop stops, so
				// "a,b," yields two fields while "a,,b" yields three with an empty middle one.
				start = end + separator.Length;
			}
			return fields.ToArray();
		}

		/// <summary>
		/// Works like LocateSeparator but searches for CR or LF, so a line break inside quotes
		/// stays part of its field.
		/// </summary>
		private static int LocateLineBreak(string csvText, int startIndex) {
			int searchIndex = startIndex;
			while (true) {
				if (searchIndex >= csvText.Length) {
					return csvText.Length;
				}
				int found = csvText.IndexOfAny(LineBreakers, searchIndex);
				if (found < 0) {
					found = csvText.Length;
				}
				if (!IsCharQuoted(csvText, startIndex, found)) {
					return found;
				}
				searchIndex = found + 1;
			}
		}

		private static string[,] ParseMatrix(string csvText, string separator) {
			List<string[]> rows = new List<string[]>();
			int start = 0;
			int numColumns = 0;
			while (start < csvText.Length) {
				int end = LocateLineBreak(csvText, start);
				string line = csvText.Substring(start, end - start);
				// An empty line can only occur when the text starts with a break; it adds no row.
				if (line.Length > 0) {
					string[] fields = ParseLine(line, separator);
					rows.Add(fields);
					numColumns = Math.Max(numColumns, fields.Length);
				}
				start = end;
				// Skipping every following CR and LF treats CRLF as a single break and drops blank
				// lines.
				while (start < csvText.Length && (csvText[start] == '\r' || csvText[start] == '\n')) {
					start++;
				}
			}
			// The width is the widest row, so the cells beyond a shorter row stay null.
			string[,] matrix = new string[rows.Count, numColumns];
			for (int row = 0; row < rows.Count; row++) {
				string[] fields = rows[row];
				for (int col = 0; col < fields.Length; col++) {
					matrix[row, col] = fields[col];
				}
			}
			return matrix;
		}

		private static double[] ParseDoubleColumn(string[,] matrix, int indexColumn, CultureInfo cultureInfo) {
			int numRows = matrix.GetLength(0);
			double[] values = new double[numRows];
			for (int row = 0; row < numRows; row++) {
				string entry = matrix[row, indexColumn];
				double value = double.NaN;
				// Null padding, empty fields and fields starting with a quote are never parsed and
				// stay NaN, so a quoted number counts as text.
				if (entry != null && entry.Length > 0 && entry[0] != '"') {
					try {
						// The culture decides the decimal mark: under a culture whose decimal
						// separator is a comma, "1,5" gives 1.5, while the invariant culture
						// rejects it.
						if (!double.TryParse(entry, CSVParseNumberStyle, cultureInfo, out value)) {
							value = double.NaN;
						}
					} catch (Exception) {
					}
				}
				values[row] = value;
			}
			return values;
		}

		private static bool MayBeValid(double[] doubleColumn) {
			for (int i = 0; i < doubleColumn.Length; i++) {
				if (!double.IsNaN(doubleColumn[i])) {
					return true;
				}
			}
			return false;
		}

		private static int CountValidValues(double[] doubleColumn) {
			int count = 0;
			for (int i = 0; i < doubleColumn.Length; i++) {
				if (!double.IsNaN(doubleColumn[i])) {
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Undoes quote doubling in a field body, so a""b becomes a"b. A lone quote makes the
		/// result null, and the caller then keeps the raw text.
		/// </summary>
		private static string ParseQuote(string csvQuote) {
			int pos = 0;
			StringBuilder sb = new StringBuilder();
			while (pos < csvQuote.Length) {
				int quoteIndex = csvQuote.IndexOf('"', pos);
				if (quoteIndex >= 0) {
					sb.Append(csvQuote.Substring(pos, quoteIndex - pos));
					if (quoteIndex + 1 < csvQuote.Length && csvQuote[quoteIndex + 1] == '"') {
						sb.Append('"');
						pos = quoteIndex + 2;
					} else {
						return null;
					}
				} else {
					sb.Append(csvQuote.Substring(pos));
					break;
				}
			}
			return sb.ToString();
		}

		private static string ParseString(string csvEntry) {
			if (csvEntry == null) {
				return null;
			}
			// Requiring a length above 2 means a field of just two quotes is kept as it is rather
			// than becoming an empty string.
			if (csvEntry.Length > 2 && csvEntry[0] == '"' && csvEntry[csvEntry.Length - 1] == '"') {
				string inner = csvEntry.Substring(1, csvEntry.Length - 2);
				string unquoted = ParseQuote(inner);
				if (unquoted != null) {
					return unquoted;
				}
			}
			return csvEntry;
		}

		private static string[] ParseStringColumn(string[,] matrix, int indexColumn) {
			int numRows = matrix.GetLength(0);
			string[] values = new string[numRows];
			for (int row = 0; row < numRows; row++) {
				values[row] = ParseString(matrix[row, indexColumn]);
			}
			return values;
		}

		private static Array[] ParseMatrix(string[,] matrix, CultureInfo cultureInfo) {
			int numColumns = matrix.GetLength(1);
			Array[] columns = new Array[numColumns];
			for (int col = 0; col < numColumns; col++) {
				double[] doubleColumn = ParseDoubleColumn(matrix, col, cultureInfo);
				// One numeric entry is enough to make a column double[], and any text entries in
				// that column are lost as NaN.
				if (MayBeValid(doubleColumn)) {
					columns[col] = doubleColumn;
				} else {
					columns[col] = ParseStringColumn(matrix, col);
				}
			}
			return columns;
		}

		private static int CountStringColumns(Array[] parsedCSV) {
			int count = 0;
			for (int i = 0; i < parsedCSV.Length; i++) {
				if (parsedCSV[i] is string[]) {
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// The rating is the count of non-NaN values over all double columns; PickBestParse uses it
		/// only as its last tie-break.
		/// </summary>
		private static int RateParse(Array[] parsedCSV) {
			int rating = 0;
			for (int i = 0; i < parsedCSV.Length; i++) {
				double[] doubleColumn = parsedCSV[i] as double[];
				if (doubleColumn != null) {
					rating += CountValidValues(doubleColumn);
				}
			}
			return rating;
		}

		/// <summary>
		/// The parse with fewer text columns wins, then the one with more columns, then the one
		/// with more parsed numbers; on a full tie op2 is returned.
		/// </summary>
		private static Array[] PickBestParse(Array[] op1, Array[] op2) {
			int strings1 = CountStringColumns(op1);
			int strings2 = CountStringColumns(op2);
			if (strings1 != strings2) {
				return strings1 < strings2 ? op1 : op2;
			}
			if (op1.Length != op2.Length) {
				return op1.Length > op2.Length ? op1 : op2;
			}
			int rating1 = RateParse(op1);
			int rating2 = RateParse(op2);
			return rating1 > rating2 ? op1 : op2;
		}

		/// <summary>
		/// Later arguments win ties, so if all three parses score the same, op3 is returned.
		/// </summary>
		private static Array[] PickBestParse(Array[] op1, Array[] op2, Array[] op3) {
			Array[] best = PickBestParse(op1, op2);
			return PickBestParse(best, op3);
		}

		private static Array[] PersistentParseMatrix(string[,] matrix, CultureInfo cultureInfo) {
			if (cultureInfo != null) {
				return ParseMatrix(matrix, cultureInfo);
			}
			Array[] invariantParse = ParseMatrix(matrix, CultureInfo.InvariantCulture);
			Array[] defaultParse = ParseMatrix(matrix, LabAssistantCulture.DefaultCulture);
			// On a tie between the two cultures, the LabAssistantCulture.DefaultCulture parse
			// wins.
			return PickBestParse(invariantParse, defaultParse);
		}

		private static Array[] ParseCSV(string csvText, string separator, CultureInfo cultureInfo) {
			string[,] matrix = ParseMatrix(csvText, separator);
			return PersistentParseMatrix(matrix, cultureInfo);
		}

		private static Array[] PersistentParseCSV(string csvText, string separator, CultureInfo cultureInfo) {
			if (separator != null) {
				return ParseCSV(csvText, separator, cultureInfo);
			}
			// Each candidate separator repeats the full parse, including the choice of culture,
			// and on a tie the list-separator parse wins.
			Array[] commaParse = ParseCSV(csvText, ",", cultureInfo);
			Array[] tabParse = ParseCSV(csvText, "\t", cultureInfo);
			Array[] listSeparatorParse = ParseCSV(csvText, LabAssistantCulture.DefaultCulture.TextInfo.ListSeparator, cultureInfo);
			return PickBestParse(commaParse, tabParse, listSeparatorParse);
		}

		public static Array[] ParseCSVToArrays(string csvText, string separator, CultureInfo cultureInfo) {
			return PersistentParseCSV(csvText, separator, cultureInfo);
		}

		public static Array[] ParseCSVToArrays(string csvText) {
			return ParseCSVToArrays(csvText, null, null);
		}

		public static TableValue ParseCSVToTable(string csvText, string separator, CultureInfo cultureInfo) {
			Array[] parsedCSV = PersistentParseCSV(csvText, separator, cultureInfo);
			TableValue table = new TableValue();
			using (AcquiredLock tableLock = table.lockNonRecursive(3)) {
				for (int i = 0; i < parsedCSV.Length; i++) {
					Array column = parsedCSV[i];
					// Columns are numbered from zero in the name and from one in the label, so the
					// third column is "column2" and is labelled "Column 3".
					string name = "column" + i;
					string label = string.Format("Column {0}", i + 1);
					if (column is double[]) {
						double[] doubleValues = (double[])column;
						IDoubleVector doubleColumn = table.addDoubleColumn(name, label);
						doubleColumn.Set(doubleValues, 0, doubleValues.Length);
					} else if (column is string[]) {
						string[] stringValues = (string[])column;
						StringVector stringColumn = table.addStringColumn(name, label);
						stringColumn.Set(stringValues, 0, stringValues.Length);
					} else {
						// ParseMatrix fills each column with only a double[] or a string[], so
						// this branch marks an impossible state.
						throw new InternalErrorException();
					}
				}
			}
			return table;
		}

		public static TableValue ParseCSVToTable(string csvText) {
			return ParseCSVToTable(csvText, null, null);
		}

		/// <summary>
		/// Drops every row whose values are all NaN and keeps the order of the rest. Kept rows are
		/// packed into a full-size buffer and then copied into an array of exactly numKept rows.
		/// With zero columns every row counts as empty, so the result has no rows.
		/// </summary>
		public static double[,] FlushEmptyRows(double[,] doubleMatrix) {
			int numRows = doubleMatrix.GetLength(0);
			int numColumns = doubleMatrix.GetLength(1);
			double[,] buffer = new double[numRows, numColumns];
			int numKept = 0;
			for (int row = 0; row < numRows; row++) {
				bool empty = true;
				for (int col = 0; col < numColumns; col++) {
					if (!double.IsNaN(doubleMatrix[row, col])) {
						empty = false;
						break;
					}
				}
				if (!empty) {
					for (int col = 0; col < numColumns; col++) {
						buffer[numKept, col] = doubleMatrix[row, col];
					}
					numKept++;
				}
			}
			double[,] result = new double[numKept, numColumns];
			for (int row = 0; row < numKept; row++) {
				for (int col = 0; col < numColumns; col++) {
					result[row, col] = buffer[row, col];
				}
			}
			return result;
		}

		/// <summary>
		/// Copies the double[] columns into one matrix in their original order and skips string
		/// columns. The row count is the longest column's length, and shorter columns are padded
		/// with NaN. If numColumns is given and differs from the count of numeric columns, it
		/// returns null; for example, three columns with one string column and numColumns 3 gives
		/// null.
		/// </summary>
		public static double[,] GetDoubleColumns(Array[] parsedCSV, int? numColumns) {
			List<int> doubleIndices = new List<int>();
			int numRows = 0;
			for (int i = 0; i < parsedCSV.Length; i++) {
				double[] doubleColumn = parsedCSV[i] as double[];
				if (doubleColumn != null) {
					doubleIndices.Add(i);
					numRows = Math.Max(numRows, doubleColumn.Length);
				}
			}
			int numDoubleColumns = doubleIndices.Count;
			if (numColumns.HasValue && numDoubleColumns != numColumns.Value) {
				return null;
			}
			double[,] result = new double[numRows, numDoubleColumns];
			for (int col = 0; col < numDoubleColumns; col++) {
				double[] doubleColumn = (double[])parsedCSV[doubleIndices[col]];
				for (int row = 0; row < doubleColumn.Length; row++) {
					result[row, col] = doubleColumn[row];
				}
				for (int row = doubleColumn.Length; row < numRows; row++) {
					result[row, col] = double.NaN;
				}
			}
			return result;
		}

		public static double[,] GetDoubleColumns(Array[] parsedCSV, int? numColumns, bool flushEmptyRows) {
			double[,] result = GetDoubleColumns(parsedCSV, numColumns);
			// A null result from the column-count check is passed through without flushing.
			if (flushEmptyRows && result != null) {
				result = FlushEmptyRows(result);
			}
			return result;
		}
	}
}
