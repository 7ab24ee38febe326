// Part of the SQL Server stand-in (see SqlServerHost.cs): splits a T-SQL batch into statements and
// rewrites the T-SQL forms that the results database (022) sends into SQLite's: dbo. names,
// OBJECT_ID, IDENTITY columns, CLUSTERED keys, #temporary tables, TOP, INSERT ... (SELECT ...),
// qualified columns in UPDATE ... SET and UPDATE ... FROM joins, sp_tableoption (nothing to do
// here) and BACKUP DATABASE (a copy of the database file). SQLite's errors become SQL Server's.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
	static class TSqlRewriter
	{
		internal enum Kind { Query, Change, Other, Ignored, Backup }

		internal class Statement
		{
			internal Kind Kind;
			internal string Sql;
		}

		const RegexOptions I = RegexOptions.IgnoreCase;
		static readonly Regex StatementStart = new Regex(@"^\s*(SELECT|INSERT|UPDATE|DELETE|CREATE|DROP|ALTER|EXEC|EXECUTE|BACKUP|BEGIN|COMMIT|ROLLBACK|SET|DECLARE|IF|WITH)\b", I);

		/// <summary>Splits a batch at line ends and semicolons outside strings and brackets; a line that
		/// does not start a statement goes on the statement before it.</summary>
		internal static List<string> Split(string batch)
		{
			List<string> parts = new List<string>();
			StringBuilder current = new StringBuilder();
			bool quoted = false;
			int depth = 0;
			foreach(char c in batch) {
				if(c == '\'')
					quoted = !quoted;
				else if(!quoted && c == '(')
					depth++;
				else if(!quoted && c == ')')
					depth--;
				if(!quoted && depth == 0 && (c == '\n' || c == '\r' || c == ';')) {
					Add(parts, current.ToString(), c != ';');
					current.Length = 0;
				} else
					current.Append(c);
			}
			Add(parts, current.ToString(), true);
			return parts;
		}

		static void Add(List<string> parts, string s, bool mayContinue)
		{
			if(s.Trim().Length == 0)
				return;
			if(mayContinue && parts.Count > 0 && !StatementStart.IsMatch(s))
				parts[parts.Count - 1] += " " + s;
			else
				parts.Add(s);
		}

		internal static Statement Rewrite(string sql)
		{
			Statement s = new Statement();
			sql = Regex.Replace(sql, @"OBJECT_ID\s*\(\s*'(?:dbo\.)?\[?([^'\]]+)\]?'\s*\)",
				"(SELECT 1 FROM sqlite_master WHERE type='table' AND name='$1' COLLATE NOCASE)", I);
			// String literals are set aside while the code around them is rewritten.
			List<string> literals = new List<string>();
			sql = Regex.Replace(sql, @"'(?:[^']|'')*'", delegate(Match m) {
				literals.Add(m.Value);
				return "\u0001" + (literals.Count - 1) + "\u0001";
			});
			sql = sql.Trim();

			if(Regex.IsMatch(sql, @"^EXEC(UTE)?\s+(dbo\.)?sp_tableoption\b", I)) {
				s.Kind = Kind.Ignored;
				return s;
			}
			Match backup = Regex.Match(sql, @"^BACKUP\s+DATABASE\s+\S+\s+TO\s+DISK\s*=\s*(\S+)(\s+WITH\s+INIT)?$", I);
			if(backup.Success) {
				s.Kind = Kind.Backup;
				s.Sql = Restore("VACUUM INTO " + backup.Groups[1].Value, literals);
				return s;
			}

			sql = Regex.Replace(sql, @"\bdbo\.", "", I);
			sql = Regex.Replace(sql, @"#(\w+)", "[#$1]");
			sql = Regex.Replace(sql, @"^CREATE\s+TABLE\s+\[#", "CREATE TEMP TABLE [#", I);
			sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)((?:\s+NOT\s+NULL)?)(?:\s+CONSTRAINT\s+\S+\s+PRIMARY\s+KEY(?:\s+CLUSTERED)?)?",
				"INTEGER PRIMARY KEY AUTOINCREMENT$1", I);
			sql = Regex.Replace(sql, @"\s+(NON)?CLUSTERED\b", "", I);
			if(Regex.IsMatch(sql, @"^CREATE\s+(TEMP\s+)?TABLE\b", I))
				sql = Regex.Replace(sql, @"\b(n?var)?n?char\s*\(\s*\d+\s*\)|\bn?text\b", "$0 COLLATE NOCASE", I);
			sql = RewriteTop(sql);
			sql = RewriteInsertSelect(sql);
			sql = RewriteUpdate(sql);

			string verb = Regex.Match(sql, @"^\w+").Value.ToUpperInvariant();
			s.Kind = verb == "SELECT" ? Kind.Query : verb == "INSERT" || verb == "UPDATE" || verb == "DELETE" ? Kind.Change : Kind.Other;
			s.Sql = Restore(sql, literals);
			return s;
		}

		static string Restore(string sql, List<string> literals)
		{
			return Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
		}

		/// <summary>The position of the ')' that closes the bracket open at 'from', or the end.</summary>
		static int EndOfScope(string sql, int from)
		{
			int depth = 0;
			for(int i = from; i < sql.Length; i++) {
				if(sql[i] == '(')
					depth++;
				else if(sql[i] == ')' && --depth < 0)
					return i;
			}
			return sql.Length;
		}

		/// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n, at the end of that SELECT.</summary>
		static string RewriteTop(string sql)
		{
			Match m;
			while((m = Regex.Match(sql, @"\bSELECT\s+TOP\s+\(?(\d+)\)?\s+", I)).Success) {
				int end = EndOfScope(sql, m.Index + m.Length);
				sql = sql.Substring(0, end) + " LIMIT " + m.Groups[1].Value + sql.Substring(end);
				sql = sql.Substring(0, m.Index) + "SELECT " + sql.Substring(m.Index + m.Length);
			}
			return sql;
		}

		/// <summary>INSERT INTO t(...) (SELECT ...) loses the brackets around its SELECT.</summary>
		static string RewriteInsertSelect(string sql)
		{
			Match m = Regex.Match(sql, @"^INSERT\s+INTO\s+[^(]+\([^()]*\)\s*(\()\s*SELECT\b", I);
			if(!m.Success)
				return sql;
			int open = m.Groups[1].Index, end = EndOfScope(sql, open + 1);
			if(end >= sql.Length || sql.Substring(end + 1).Trim().Length > 0)
				return sql;
			return sql.Substring(0, open) + sql.Substring(open + 1, end - open - 1);
		}

		/// <summary>UPDATE t SET t.c=... loses the table before its columns; UPDATE t SET ... FROM t
		/// JOIN ... WHERE ... updates the rows of t that the join finds.</summary>
		static string RewriteUpdate(string sql)
		{
			Match m = Regex.Match(sql, @"^UPDATE\s+(\[?\w+\]?)\s+SET\s+", I);
			if(!m.Success)
				return sql;
			string table = m.Groups[1].Value.Trim('[', ']');
			int setStart = m.Index + m.Length;
			int setEnd = TopLevelKeyword(sql, setStart, "FROM", "WHERE");
			string set = Regex.Replace(sql.Substring(setStart, setEnd - setStart), @"\[?\b" + table + @"\]?\.", "", I);
			string rest = sql.Substring(setEnd);
			if(Regex.IsMatch(rest, @"^\s*FROM\b", I))
				return "UPDATE " + table + " SET " + set.TrimEnd() + " WHERE rowid IN (SELECT " + table + ".rowid " + rest.Trim() + ")";
			return "UPDATE " + table + " SET " + set + rest;
		}

		static int TopLevelKeyword(string sql, int from, params string[] words)
		{
			int depth = 0;
			for(int i = from; i < sql.Length; i++) {
				if(sql[i] == '(') depth++;
				else if(sql[i] == ')') depth--;
				else if(depth == 0 && (i == 0 || !char.IsLetterOrDigit(sql[i - 1])))
					foreach(string w in words)
						if(string.Compare(sql, i, w, 0, w.Length, StringComparison.OrdinalIgnoreCase) == 0
							&& (i + w.Length == sql.Length || !char.IsLetterOrDigit(sql[i + w.Length])))
							return i;
			}
			return sql.Length;
		}

		/// <summary>SQL Server's error number, severity and text for a SQLite error message.</summary>
		internal static string Error(string message, out int number, out byte severity)
		{
			Match m;
			severity = 16;
			if((m = Regex.Match(message, @"UNIQUE constraint failed: (\w+)\.")).Success) {
				number = 2627; severity = 14;
				return "Violation of PRIMARY KEY constraint 'PK_" + m.Groups[1].Value + "'. Cannot insert duplicate key in object 'dbo." + m.Groups[1].Value + "'.";
			}
			if((m = Regex.Match(message, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success) {
				number = 515;
				return "Cannot insert the value NULL into column '" + m.Groups[2].Value + "', table '" + m.Groups[1].Value + "'; column does not allow nulls. INSERT fails.";
			}
			if((m = Regex.Match(message, @"no such table: (\S+)")).Success) {
				number = 208;
				return "Invalid object name '" + m.Groups[1].Value + "'.";
			}
			if((m = Regex.Match(message, @"no such column: (\S+)")).Success) {
				number = 207;
				return "Invalid column name '" + m.Groups[1].Value + "'.";
			}
			if((m = Regex.Match(message, @"table (\S+) already exists")).Success) {
				number = 2714;
				return "There is already an object named '" + m.Groups[1].Value.Trim('"', '[', ']') + "' in the database.";
			}
			if((m = Regex.Match(message, "near \"([^\"]*)\": syntax error")).Success) {
				number = 102; severity = 15;
				return "Incorrect syntax near '" + m.Groups[1].Value + "'.";
			}
			number = 50000;
			return message.Replace("\r", "").Replace('\n', ' ');
		}
	}
}
