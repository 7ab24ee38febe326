// Part of the SQL Server stand-in (see SqlServerHost.cs): one client connection, speaking TDS 7.4
// as SqlClient uses it, each statement run on the connection's SQLite database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
	/// <summary>
	/// Serves one TDS connection. Run reads each client message and reopens the SQLite connection
	/// when the message asks for a reset. It then dispatches the message by packet type, and Flush
	/// sends the reply buffer as reply packets. Statements pass through TSqlRewriter to the SQLite
	/// database chosen at login, and query results go back as TDS tokens.
	/// </summary>
	class TdsSession
	{
		// Packet types
		const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
		// Done status bits
		const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttention = 0x20;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// Latin1_General, case-insensitive
		static readonly Encoding Ucs2 = Encoding.Unicode;

		readonly SqlServerHost host;
		readonly Stream stream;
		readonly MemoryStream reply = new MemoryStream();
		int packetSize = 4096;
		string databaseFile;
		SqliteConnection db;
		long transaction;
		bool inProc;

		internal TdsSession(SqlServerHost host, Stream stream)
		{
			this.host = host;
			this.stream = stream;
		}

		internal void Run()
		{
			try {
				byte status;
				byte[] message;
				while((message = ReadMessage(out byte type, out status)) != null) {
					if((status & 0x18) != 0 && db != null)
						ResetSession();
					switch(type) {
						case PreLogin: AnswerPreLogin(); break;
						case Login7: if(!AnswerLogin(message)) return; break;
						case SqlBatch: RunBatch(message); break;
						case Rpc: RunRpc(message); break;
						case TransactionManager: RunTransactionRequest(message); break;
						// SQL Server cancels the running request on an attention. Here requests
						// run one at a time, so only the acknowledgement is sent.
						case Attention: WriteDone(0xFD, DoneAttention, 0, 0); break;
						default: return;
					}
					Flush();
				}
			} finally {
				if(db != null)
					db.Dispose();
			}
		}

		#region Packets
		byte[] ReadMessage(out byte type, out byte firstStatus)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0; firstStatus = 0;
			bool first = true;
			while(true) {
				if(!ReadFully(header, 8))
					return null;
				int length = (header[2] << 8) | header[3];
				byte[] body = new byte[length - 8];
				if(!ReadFully(body, body.Length))
					return null;
				if(first) {
					type = header[0];
					firstStatus = header[1];
					first = false;
				}
				message.Write(body, 0, body.Length);
				if((header[1] & 1) != 0)
					return message.ToArray();
			}
		}

		bool ReadFully(byte[] buffer, int count)
		{
			int done = 0;
			while(done < count) {
				int n = stream.Read(buffer, done, count - done);
				if(n <= 0)
					return false;
				done += n;
			}
			return true;
		}

		void Flush()
		{
			byte[] data = reply.ToArray();
			reply.SetLength(0);
			int max = packetSize - 8, offset = 0;
			byte packetId = 1;
			do {
				int n = Math.Min(max, data.Length - offset);
				byte[] packet = new byte[n + 8];
				packet[0] = Reply;
				packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[6] = packetId++;
				Buffer.BlockCopy(data, offset, packet, 8, n);
				stream.Write(packet, 0, packet.Length);
				offset += n;
			} while(offset < data.Length);
			stream.Flush();
		}
		#endregion

		#region Writing tokens
		void W(byte b) { reply.WriteByte(b); }
		void W(byte[] b) { reply.Write(b, 0, b.Length); }
		void W16(int v) { W((byte)v); W((byte)(v >> 8)); }
		void W32(int v) { W16(v); W16(v >> 16); }
		void W64(long v) { W32((int)v); W32((int)(v >> 32)); }
		void WBVarChar(string s) { W((byte)s.Length); W(Ucs2.GetBytes(s)); }
		void WUsVarChar(string s) { W16(s.Length); W(Ucs2.GetBytes(s)); }

		void WriteDone(byte token, ushort status, ushort command, long rows)
		{
			W(token); W16(status); W16(command); W64(rows);
		}

		void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			W(0xE3); W16(3 + newValue.Length + oldValue.Length); W(type);
			W((byte)newValue.Length); W(newValue); W((byte)oldValue.Length); W(oldValue);
		}

		void WriteEnvChange(byte type, string newValue, string oldValue)
		{
			W(0xE3); W16(3 + 2 * (newValue.Length + oldValue.Length)); W(type);
			WBVarChar(newValue); WBVarChar(oldValue);
		}

		void WriteError(int number, byte severity, string text)
		{
			W(0xAA);
			int at = (int)reply.Position;
			W16(0); W32(number); W(1); W(severity); WUsVarChar(text); WBVarChar("127.0.0.1"); WBVarChar(""); W32(1);
			int end = (int)reply.Position;
			reply.Position = at;
			W16(end - at - 2);
			reply.Position = end;
		}
		#endregion

		#region Pre-login and login
		void AnswerPreLogin()
		{
			// Options: version 15.0, encryption not supported, no instance, no thread id, no MARS.
			byte[][] values = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			int offset = values.Length * 5 + 1;
			for(int i = 0; i < values.Length; i++) {
				W((byte)i); W((byte)(offset >> 8)); W((byte)offset); W(0); W((byte)values[i].Length);
				offset += values[i].Length;
			}
			W(0xFF);
			foreach(byte[] v in values)
				W(v);
		}

		static string LoginString(byte[] m, int at, bool password)
		{
			int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2) * 2;
			byte[] b = new byte[length];
			Buffer.BlockCopy(m, offset, b, 0, length);
			if(password)
				for(int i = 0; i < b.Length; i++) {
					int x = b[i] ^ 0xA5;
					b[i] = (byte)(((x << 4) & 0xF0) | (x >> 4));
				}
			return Ucs2.GetString(b);
		}

		bool AnswerLogin(byte[] m)
		{
			int requestedSize = BitConverter.ToInt32(m, 8);
			string user = LoginString(m, 40, false), password = LoginString(m, 44, true);
			string database = LoginString(m, 68, false);
			if(database.Length == 0)
				database = "master";
			if(!host.CheckLogin(user, password)) {
				WriteError(18456, 14, "Login failed for user '" + user + "'.");
				WriteDone(0xFD, DoneError, 0, 0);
				Flush();
				return false;
			}
			// Each database is a SQLite file in the host folder, named after the requested
			// database, instead of a database kept by SQL Server.
			databaseFile = Path.Combine(host.Folder, database + ".sqlite");
			OpenDatabase();
			if(requestedSize >= 512 && requestedSize <= 32767)
				packetSize = requestedSize;
			WriteEnvChange(1, database, "master");
			WriteEnvChange(7, Collation, new byte[0]);
			WriteEnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
			string program = "SQL Server stand-in";
			W(0xAD); W16(1 + 4 + 1 + 2 * program.Length + 4); W(1);
			W(new byte[] { 0x74, 0, 0, 4 }); WBVarChar(program); W(new byte[] { 15, 0, 0, 0 });
			WriteDone(0xFD, 0, 0, 0);
			return true;
		}

		void OpenDatabase()
		{
			db = new SqliteConnection("Data Source=" + databaseFile + ";Version=3;BinaryGUID=False;Default Timeout=30");
			db.Open();
		}

		/// <summary>A pooled connection taken again: its temporary tables and open transaction go.</summary>
		void ResetSession()
		{
			db.Dispose();
			transaction = 0;
			OpenDatabase();
		}

		void Execute(string sql)
		{
			using(SqliteCommand c = new SqliteCommand(sql, db))
				c.ExecuteNonQuery();
		}
		#endregion

		#region Requests
		/// <summary>Skips the ALL_HEADERS block at the start of a request.</summary>
		static int SkipHeaders(byte[] m)
		{
			return BitConverter.ToInt32(m, 0);
		}

		void RunBatch(byte[] m)
		{
			int at = SkipHeaders(m);
			inProc = false;
			RunStatements(Ucs2.GetString(m, at, m.Length - at), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
		}

		void RunRpc(byte[] m)
		{
			TdsReader r = new TdsReader(m, SkipHeaders(m));
			string procedure;
			int nameLength = r.U16();
			procedure = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
			r.U16();	// option flags
			List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
			while(!r.End) {
				string name = r.Chars(r.U8());
				r.U8();	// status flags
				parameters.Add(new KeyValuePair<string, object>(name, r.Value()));
			}
			inProc = true;
			if(procedure.ToLowerInvariant().EndsWith("sp_executesql") && parameters.Count > 0) {
				Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				for(int i = 2; i < parameters.Count; i++)
					values[parameters[i].Key] = parameters[i].Value;
				bool ok = RunStatements((string)parameters[0].Value, values);
				W(0x79); W32(0);
				WriteDone(0xFE, ok ? (ushort)0 : DoneError, 0xE0, 0);
			} else {
				WriteError(2812, 16, "Could not find stored procedure '" + procedure + "'.");
				WriteDone(0xFE, DoneError, 0xE0, 0);
			}
		}

		void RunTransactionRequest(byte[] m)
		{
			TdsReader r = new TdsReader(m, SkipHeaders(m));
			int request = r.U16();
			byte[] descriptor = BitConverter.GetBytes(transaction);
			try {
				if(request == 5) {	// begin
					Execute("BEGIN IMMEDIATE");
					transaction = DateTime.UtcNow.Ticks;
					WriteEnvChange(8, BitConverter.GetBytes(transaction), new byte[0]);
				} else if(request == 7 || request == 8) {	// commit, rollback
					if(transaction != 0)
						Execute(request == 7 ? "COMMIT" : "ROLLBACK");
					transaction = 0;
					WriteEnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
				}
				// Any other transaction request gets a plain DONE and changes nothing, unlike SQL
				// Server.
				WriteDone(0xFD, 0, 0, 0);
			} catch(SqliteException e) {
				WriteError(3902, 16, e.Message);
				WriteDone(0xFD, DoneError, 0, 0);
			}
		}
		#endregion

		#region Statements
		/// <summary>Runs the statements of a batch, one result set or count each, and stops at the
		/// first error, which it reports as SQL Server would. Returns false after an error.</summary>
		bool RunStatements(string batch, Dictionary<string, object> parameters)
		{
			List<string> statements = TSqlRewriter.Split(batch);
			byte doneToken = inProc ? (byte)0xFF : (byte)0xFD;
			for(int i = 0; i < statements.Count; i++) {
				ushort more = (ushort)(i < statements.Count - 1 || inProc ? DoneMore : 0);
				int start = (int)reply.Position;
				try {
					ushort command;
					long rows = RunStatement(statements[i], parameters, out command);
					WriteDone(doneToken, (ushort)(more | (rows >= 0 ? DoneCount : 0)), command, Math.Max(rows, 0));
				} catch(SqliteException e) {
					// In SQL Server, many errors end only the failing statement and the batch goes
					// on. Here the first error ends the whole batch, and the failing statement's
					// partial output is dropped.
					reply.SetLength(start);
					int number; byte severity;
					string text = TSqlRewriter.Error(e.Message, out number, out severity);
					WriteError(number, severity, text);
					WriteDone(doneToken, (ushort)((inProc ? DoneMore : 0) | DoneError), 0xC1, 0);
					return false;
				}
			}
			if(statements.Count == 0 && !inProc)
				WriteDone(0xFD, 0, 0, 0);
			return true;
		}

		/// <summary>Runs one statement: a query writes its result set and returns its row count,
		/// a change returns the rows it changed, anything else -1.</summary>
		long RunStatement(string statement, Dictionary<string, object> parameters, out ushort done)
		{
			TSqlRewriter.Statement s = TSqlRewriter.Rewrite(statement);
			// The statement's token in DONE: SqlClient counts the rows of all but SELECT (0xC1).
			string verb = s.Kind == TSqlRewriter.Kind.Change ? s.Sql.Substring(0, 6).ToUpperInvariant() : "";
			done = (ushort)(verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0xC1);
			if(s.Kind == TSqlRewriter.Kind.Ignored)
				return -1;
			using(SqliteCommand command = new SqliteCommand(s.Sql, db)) {
				foreach(Match p in Regex.Matches(s.Sql, @"@\w+")) {
					object value;
					if(!command.Parameters.Contains(p.Value) && parameters.TryGetValue(p.Value, out value))
						command.Parameters.Add(new SqliteParameter(p.Value, ToSqlite(value)));
				}
				if(s.Kind == TSqlRewriter.Kind.Backup) {
					// WITH INIT: the file is written anew.
					string file = command.Parameters.Count > 0 ? (string)command.Parameters[0].Value : s.Sql.Substring(12).Trim('\'', ' ');
					if(File.Exists(file))
						File.Delete(file);
					command.ExecuteNonQuery();
					return -1;
				}
				if(s.Kind == TSqlRewriter.Kind.Query) {
					using(SqliteDataReader reader = command.ExecuteReader())
						return WriteResultSet(reader);
				}
				int changed = command.ExecuteNonQuery();
				return s.Kind == TSqlRewriter.Kind.Change ? changed : -1;
			}
		}

		static object ToSqlite(object value)
		{
			if(value is Guid)
				return ((Guid)value).ToString();
			if(value is DateTime)
				return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			if(value is bool)
				return (bool)value ? 1 : 0;
			return value ?? DBNull.Value;
		}
		#endregion

		#region Result sets
		enum ColumnType { Int, Long, Float, Bit, DateTime, Guid, Text, Binary }

		/// <summary>
		/// All rows are read before the column metadata is written, because a column with no usable
		/// declared type takes its TDS type from its values. SQL Server sends the types from the
		/// schema instead.
		/// </summary>
		long WriteResultSet(SqliteDataReader reader)
		{
			int n = reader.FieldCount;
			List<object[]> rows = new List<object[]>();
			while(reader.Read()) {
				object[] row = new object[n];
				reader.GetValues(row);
				rows.Add(row);
			}
			ColumnType[] types = new ColumnType[n];
			W(0x81); W16(n);
			for(int c = 0; c < n; c++) {
				types[c] = TypeOf(reader.GetDataTypeName(c), rows, c);
				W32(0); W16(1);
				switch(types[c]) {
					case ColumnType.Int: W(0x26); W(4); break;
					case ColumnType.Long: W(0x26); W(8); break;
					case ColumnType.Float: W(0x6D); W(8); break;
					case ColumnType.Bit: W(0x68); W(1); break;
					case ColumnType.DateTime: W(0x6F); W(8); break;
					case ColumnType.Guid: W(0x24); W(16); break;
					// Every text column goes out as nvarchar(max) and every binary one as
					// varbinary(max), whatever length it declares, unlike SQL Server.
					case ColumnType.Text: W(0xE7); W16(0xFFFF); W(Collation); break;
					case ColumnType.Binary: W(0xA5); W16(0xFFFF); break;
				}
				WBVarChar(reader.GetName(c) ?? "");
			}
			foreach(object[] row in rows) {
				W(0xD1);
				for(int c = 0; c < n; c++)
					WriteValue(types[c], row[c]);
			}
			return rows.Count;
		}

		static ColumnType TypeOf(string declared, List<object[]> rows, int column)
		{
			string t = (declared ?? "").ToLowerInvariant();
			if(t.Contains("uniqueidentifier")) return ColumnType.Guid;
			if(t.Contains("datetime")) return ColumnType.DateTime;
			if(t == "bit") return ColumnType.Bit;
			if(t.Contains("bigint")) return ColumnType.Long;
			if(t.Contains("int")) return ColumnType.Int;
			if(t.Contains("float") || t.Contains("real") || t.Contains("double")) return ColumnType.Float;
			if(t.Contains("char") || t.Contains("text")) return ColumnType.Text;
			if(t.Contains("binary") || t.Contains("blob") || t.Contains("image")) return ColumnType.Binary;
			foreach(object[] row in rows) {
				object v = row[column];
				if(v is long || v is int)
					return ColumnType.Int;
				if(v is double) return ColumnType.Float;
				if(v is byte[]) return ColumnType.Binary;
				if(v is bool) return ColumnType.Bit;
				if(v is Guid) return ColumnType.Guid;
				if(v is DateTime) return ColumnType.DateTime;
				if(v != null && !(v is DBNull)) return ColumnType.Text;
			}
			return ColumnType.Int;
		}

		void WriteValue(ColumnType type, object v)
		{
			bool isNull = v == null || v is DBNull;
			switch(type) {
				case ColumnType.Int:
				case ColumnType.Long:
					if(isNull) { W(0); break; }
					if(type == ColumnType.Int) { W(4); W32(Convert.ToInt32(v)); } else { W(8); W64(Convert.ToInt64(v)); }
					break;
				case ColumnType.Float:
					if(isNull) W(0); else { W(8); W(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); }
					break;
				case ColumnType.Bit:
					if(isNull) W(0); else { W(1); W((byte)(Convert.ToBoolean(v is string ? long.Parse((string)v) : v) ? 1 : 0)); }
					break;
				case ColumnType.DateTime:
					if(isNull) { W(0); break; }
					DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(v.ToString(), CultureInfo.InvariantCulture);
					W(8); W32((d.Date - new DateTime(1900, 1, 1)).Days); W32((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
					break;
				case ColumnType.Guid:
					if(isNull) { W(0); break; }
					W(16); W(v is Guid ? ((Guid)v).ToByteArray() : v is byte[] ? (byte[])v : new Guid(v.ToString()).ToByteArray());
					break;
				case ColumnType.Text:
				case ColumnType.Binary:
					if(isNull) { W64(-1); break; }
					byte[] b = v as byte[] ?? Ucs2.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
					W64(b.Length);
					if(b.Length > 0) { W32(b.Length); W(b); }
					W32(0);
					break;
			}
		}
		#endregion
	}
}
