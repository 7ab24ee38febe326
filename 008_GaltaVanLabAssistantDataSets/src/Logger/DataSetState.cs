/*
 * Builds lookup tables over a data set tree, recording for each value the path it had when the
 * tree was read or written, plus indexes from those initial paths and from assigned ids back to
 * values. The three constructors differ in how they visit the tree. One keeps the values read from
 * a stream, one maps each path read from a stream onto an existing root, and one serializes an
 * existing root and records what is written. Listeners fill the tables during that one pass, and
 * AssignNewId later hands out ids above the highest id seen.
 */
using System.Collections;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets.Logger {
	internal class DataSetState {
		/// <summary>
		/// Stores the value just read, so the tables hold the new objects the stream produced.
		/// </summary>
		private class FetchCreationListener: IValueCreationListener {
			private DataSetState owner;

			internal FetchCreationListener(DataSetState owner) {
				this.owner = owner;
			}

			public void Created(Value val, string path, IntEx assignedId) {
				// DESTINATION and SOURCE values get no entry in any table.
				int valType = val.DataType.Type;
				if(valType == DataType.DESTINATION ||
					valType == DataType.SOURCE)
					return; // Ignore

				ValueData data =
					(ValueData)owner.valueDataTable[val];
				if(data != null) {
					System.Console.WriteLine("Huh? Already in valuePaths?");
				} else {
					data = new ValueData(path);
					owner.valueDataTable.Add(val, data);

					// Hashtable.Add throws if two values are reported with the same path.
					owner.valueByInitialPath.Add(path, val);
				}

				// Keeps highestAssignedId at the largest id seen, so ids from AssignNewId stay
				// above read ones; Add throws on a repeated id.
				if(assignedId.Valid) {
					int assignedIdVal = assignedId.Value;
					if(assignedIdVal > owner.highestAssignedId)
						owner.highestAssignedId = assignedIdVal;
					owner.valueById.Add(assignedId.Value, val);
				}
			}
		}

		/// <summary>
		/// Do not use the MatchCreationListener initially at write, 
		/// since during reads names may contain things like $1.
		/// </summary>
		private static bool MatchAtWrite = true;

		/// <summary>
		/// Records the value found at the written path in rootValue rather than the value passed
		/// in, so the tables point into the tree the state was built for.
		/// </summary>
		private class WriteListener: IValueWrittenListener {
			private DataSetState owner;

			internal WriteListener(DataSetState owner) {
				this.owner = owner;
			}

			public void Written(Value val, string path, IntEx assignedId) {
				int valType = val.DataType.Type;
				if(valType == DataType.DESTINATION ||
					valType == DataType.SOURCE)
					return; // Ignore

				Value canonVal = owner.rootValue.getValueWeak(path);
				if(canonVal != null) {
					ValueData data =
						(ValueData)owner.valueDataTable[canonVal];
					if(data != null) {
						System.Console.WriteLine("Huh? Already in valuePaths?");
					} else {
						data = new ValueData(path);
						owner.valueDataTable.Add(canonVal, data);

						owner.valueByInitialPath.Add(path, canonVal);
					}
				} else {
					// Paths containing '$' are expected to miss and are not reported.
					if(path.IndexOf('$') < 0)
						System.Console.WriteLine
							("Failed: \"" + path + "\"");
				}

				if(assignedId.Valid) {
					int assignedIdVal = assignedId.Value;
					if(assignedIdVal > owner.highestAssignedId)
						owner.highestAssignedId = assignedIdVal;
					// If the path was not found, the id still gets an entry whose value is null.
					owner.valueById.Add(assignedId.Value, canonVal);
				}
			}
		}

		/// <summary>
		/// Same matching as WriteListener, but fed by a read stream, so a separately read copy is
		/// mapped onto rootValue.
		/// </summary>
		private class MatchCreationListener: IValueCreationListener {
			private DataSetState owner;

			internal MatchCreationListener(DataSetState owner) {
				this.owner = owner;
			}

			public void Created(Value val, string path, IntEx assignedId) {
				int valType = val.DataType.Type;
				if(valType == DataType.DESTINATION ||
					valType == DataType.SOURCE)
					return; // Ignore

				Value canonVal = owner.rootValue.getValueWeak(path);
				if(canonVal != null) {
					ValueData data =
						(ValueData)owner.valueDataTable[canonVal];
					if(data != null) {
						System.Console.WriteLine("Huh? Already in valuePaths?");
					} else {
						data = new ValueData(path);
						owner.valueDataTable.Add(canonVal, data);

						owner.valueByInitialPath.Add(path, canonVal);
					}
				} else {
					if(path.IndexOf('$') < 0)
						System.Console.WriteLine
							("Failed: \"" + path + "\"");
				}

				if(assignedId.Valid) {
					int assignedIdVal = assignedId.Value;
					if(assignedIdVal > owner.highestAssignedId)
						owner.highestAssignedId = assignedIdVal;
					owner.valueById.Add(assignedId.Value, canonVal);
				}
			}
		}

		private class ValueData {
			private string path;
			/// <summary>
			/// True only for values registered by AssignNewId that had no entry yet; their Path
			/// stays null.
			/// </summary>
			private bool isNew = false;

			internal ValueData(string path) {
				this.path = path;
			}

			internal string Path {
				get { return path; }
			}

			internal bool IsNew {
				get { return isNew; }
				set { isNew = value; }
			}
		}

		private DataSet rootValue;
		private int highestAssignedId = 0;

		/// <summary>
		/// Keys are the canonical Value objects; AllValues, KnowValue, GetPath and IsNew all read
		/// this table.
		/// </summary>
		private Hashtable valueDataTable = new Hashtable();
		private Hashtable valueByInitialPath = new Hashtable();
		private Hashtable valueById = new Hashtable();

		/// <summary>
		/// Takes the root of what the stream holds; FetchCreationListener fills the tables during
		/// the read.
		/// </summary>
		internal DataSetState(System.IO.Stream streamedValue) {
			KeyFilter filter = null;
			FetchCreationListener listener =
				new FetchCreationListener(this);
			HeadedValue.ReadHeadedValue readVal;
			readVal = HeadedValue.ReadHeadedValueFromStream
				(streamedValue, filter, listener, null,
				 DataSetStreamType.Detect);
			rootValue = readVal.HeadedValue.Value;
		}

		/// <summary>
		/// The tree read here is discarded; only the matches found in rootValue are kept.
		/// </summary>
		internal DataSetState(DataSet rootValue, System.IO.Stream streamedValue) {
			this.rootValue = rootValue;
			MatchCreationListener listener =
				new MatchCreationListener(this);
			KeyFilter filter = null;
			HeadedValue.ReadHeadedValue readVal;
			readVal = HeadedValue.ReadHeadedValueFromStream
				(streamedValue, filter, listener, null,
				 DataSetStreamType.Detect);
		}

		internal DataSetState(DataSet rootValue) {
			this.rootValue = rootValue;

			// Writing to a null stream visits every value once without keeping any output.
			if(MatchAtWrite) {
				WriteListener writeListener =
					new WriteListener(this);
				NullDatasetOutputStream nullStream =
					new NullDatasetOutputStream();
				HeadedValue.PlainWriteValue
					(rootValue, nullStream, writeListener);
			} else {
				// Write to an intermediate stream, that we 
				// will read back into the MatchCreationListener.

				System.IO.MemoryStream tempOutStream =
					new System.IO.MemoryStream();
				// The tree is written to memory in binary and read back, so MatchCreationListener
				// sees the paths a read would produce.
				System.IO.Stream outStream = tempOutStream;
				HeadedValue headedVal = new HeadedValue(rootValue);
				HeadedValue.WriteHeadedValue
					(outStream, headedVal, null, "TMP", false,
					 "<Unknown>", true);
				outStream.Close();
				byte[] buf = tempOutStream.GetBuffer();
				tempOutStream = new System.IO.MemoryStream(buf);
				System.IO.Stream inStream = tempOutStream;
				MatchCreationListener listener =
					new MatchCreationListener(this);
				KeyFilter filter = null;
				HeadedValue.ReadHeadedValue readVal;
				readVal = HeadedValue.ReadHeadedValueFromStream
					(inStream, filter, listener, null,
					 DataSetStreamType.Binary);
				inStream.Close();
			}
		}

		internal DataSet Root {
			get { return rootValue; }
		}

		// Has to be a dictionary to be detectable by selectors.
		internal IDictionary IdDictionary {
			get { return valueById; }
		}

		internal ICollection AllValues {
			get { return valueDataTable.Keys; }
		}

		internal bool KnowValue(Value val) {
			ValueData data = (ValueData)valueDataTable[val];

			if(data == null)
				return false;

			return true;
		}

		internal Value GetValue(int id) {
			return (Value)valueById[id];
		}

		/// <summary>
		/// Uses the tree's current structure, unlike GetValueByInitialPath, which uses paths
		/// recorded while the tables were built.
		/// </summary>
		internal Value GetValue(string path) {
			return rootValue.getValueWeak(path);
		}

		internal Value GetValueByInitialPath(string path) {
			return (Value)valueByInitialPath[path];
		}

		internal string GetPath(Value val) {
			ValueData data = (ValueData)valueDataTable[val];

			if(data == null)
				return null;

			return data.Path;
		}

		internal bool IsNew(Value val) {
			ValueData data = (ValueData)valueDataTable[val];

			if(data == null)
				return false;

			return data.IsNew;
		}

		/// <summary>
		/// Example: with highestAssignedId at 12 the value gets id 13. A value already known keeps
		/// its recorded path and IsNew stays false.
		/// </summary>
		internal void AssignNewId(Value val) {
			int assignedIdVal = ++highestAssignedId;

			val.AssignedId = assignedIdVal;
			valueById.Add(assignedIdVal, val);

			if(valueDataTable[val] == null) {
				ValueData data = new ValueData(null);
				data.IsNew = true;
				valueDataTable.Add(val, data);
			}
		}
	}
}
