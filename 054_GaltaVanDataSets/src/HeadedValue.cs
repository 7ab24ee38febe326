/*
 * Pairs a value DataSet with a header DataSet that holds a file id, a revision id and, optionally,
 * a time origin and a data version. It reads and writes that pair in a file format. A file holds a
 * header token, a version line, a checksum line, optional externallyModified and filename lines,
 * then the header and value datasets. Reading works from a path, a stream or a string, as text or
 * as binary (marked by four magic bytes), and returns a ReadHeadedValue. Writing leaves a
 * placeholder where the checksum goes and fills it in last. File writes go to a "~$" file that
 * then replaces the target.
 */
using System;
using System.Text;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;
using System.IO;
using System.Threading;

namespace GaltaVan.DataSets
{
	[Serializable]
	public sealed class HeadedValue
	{
        /// <summary>
        /// Written into the version line of every file; readers pass the value they find to
        /// input.setSourceVersion.
        /// </summary>
        public const double VERSION = 0.93;
        /// <summary>
        /// SetHeaderValue and GetHeaderValue refuse these keys, so these entries change only
        /// through this class's own setters.
        /// </summary>
        private static readonly string[] ReservedKeys = { "timeOrigin", "dataVersion", "id", "revisionId" };
		/// <summary>
		/// fileId and revisionId mirror the header's "id" and "revisionId" strings; the
		/// constructors, FileId, RevisionId, NewRevision and extractHeader update both sides
		/// together.
		/// </summary>
		private System.Guid fileId;
		private System.Guid revisionId;
		private DataSet header;
		private DataSet value;

        /// <summary>
        /// The result of a read: facts from the file preamble plus the HeadedValue itself. The
        /// reading methods fill its internal fields, and the properties expose them read-only.
        /// </summary>
        public class ReadHeadedValue
        {
            internal bool binary;
            internal string fileHeader;
            internal double version;
            /// <summary>
            /// Stays 0 when neither the preamble nor the header gives a data version.
            /// </summary>
            internal double dataVersion = 0;
            internal int checksum;
            /// <summary>
            /// Set not only on a checksum mismatch but also when the checksum line is missing or
            /// cannot be parsed.
            /// </summary>
            internal bool checksumError = false;
            /// <summary>
            /// Taken from the preamble; a full read also forces it to true whenever checksumError
            /// is set.
            /// </summary>
            internal bool isExternallyModified;
            /// <summary>
            /// For file reads, this is overwritten with the path that was opened, which may be the
            /// "~$" file. For streams and strings it keeps the preamble's filename line, or null.
            /// </summary>
            internal string filename;
            /// <summary>
            /// Set only by the path reader: either the requested path or its "~$" file, whichever
            /// could be read.
            /// </summary>
            internal string filepath;
            internal HeadedValue headedValue;

            public bool Binary
            {
                get { return binary; }
            }

            public string FileHeader
            {
                get { return fileHeader; }
            }
            
            public double Version
            {
                get { return version; }
            }
            
            public double DataVersion
            {
                get { return dataVersion; }
            }
            
            public int Checksum
            {
                get { return checksum; }
            }
            
            public bool ChecksumWasIncorrect
            {
                get { return checksumError; }
            }
            
            public bool IsExternallyModified
            {
                get { return isExternallyModified; }
            }
            
            public string Filename
            {
                get { return filename; }
            }
            
            public string FilePath
            {
                get { return filepath; }
            }
            
            public HeadedValue HeadedValue
            {
                get { return headedValue; }
            }
        }

		/// <summary>
		/// Takes the ids from header and adds new ones to it if they are missing (see
		/// extractHeader). value may be null, as CreateEmptyHeader passes.
		/// </summary>
		public HeadedValue(DataSet header, DataSet value) {
			this.header = header;
			this.value = value;
			extractHeader();
		}


        
        /// <summary>
        /// Starts a fresh header named "header" that holds only the two ids; no time origin or data
        /// version.
        /// </summary>
        public HeadedValue(DataSet value, System.Guid fileId, System.Guid revisionId){
			this.value = value;
			this.header = new DataSet("header");
			this.fileId = fileId;
			this.revisionId = revisionId;
			header.setString("id", fileId.ToString());
			header.setString("revisionId", revisionId.ToString());
		}

		/// <summary>
		/// A new file's first revision id equals its file id.
		/// </summary>
		public HeadedValue(DataSet value, System.Guid id) : this(value, id, id) {}

        public HeadedValue(DataSet value) : this(value, Guid.NewGuid()) {}

		/// <summary>
		/// The time origin is set after the id constructor has created the header it is stored in.
		/// </summary>
		public HeadedValue(DataSet value, double timeOrigin) : this(value, Guid.NewGuid()){
			TimeOrigin = timeOrigin;
		}

        /// <summary>
        /// Used only by the reader, which assigns header and value itself and leaves missing ids as
        /// Guid.Empty.
        /// </summary>
        private HeadedValue()
        {
        }

		/// <summary>
		/// The result shares src's header object, not a copy, and has a null value. extractHeader
		/// runs again on that header and changes nothing when both ids are present.
		/// </summary>
		public static HeadedValue CreateEmptyHeader(HeadedValue src) {
			return new HeadedValue(src.header, null);
		}

		public void Distribute(ValueServer valueServer) {
			valueServer.infectTree(header);
			valueServer.infectTree(value);
		}

		/// <summary>
		/// A missing id gets a new Guid, and a missing revisionId copies the id, so afterwards both
		/// fields and both header entries are set. Only DataSetException is caught; an exception
		/// from parsing a Guid string passes out.
		/// </summary>
		private void extractHeader() {
			try {
				if (header.exists("id")) 
					fileId = new System.Guid(header.getString("id"));
				else {
					fileId = System.Guid.NewGuid();
					header.setString("id", fileId.ToString());
				};
				if (header.exists("revisionId")) 
					revisionId = new System.Guid(header.getString("revisionId"));
				else {
					revisionId = fileId;
					header.setString("revisionId", revisionId.ToString());
				}
			} catch (DataSetException x) {
				Unexpected.exception(x);
			};
		}

		/// <summary>
		/// Makes this header's id, revisionId and timeOrigin match other's exactly: it copies those
		/// present and removes those other lacks. extractHeader then reloads the fields and creates
		/// ids if other had none.
		/// </summary>
		public void initHeader(HeadedValue other) {
			try {
				if (other.header.exists("id"))
					header.setString("id", other.header.getString("id"));
				else if (header.exists("id"))
					header.removeValue("id");

				if (other.header.exists("revisionId"))
					header.setString("revisionId", other.header.getString("revisionId"));
				else if (header.exists("revisionId")) 
					header.removeValue("revisionId");
				
				if (other.header.exists("timeOrigin"))
					header.setFloat("timeOrigin", other.header.getRawFloat("timeOrigin"));
				else if(header.exists("timeOrigin"))
					header.removeValue("timeOrigin");
			}
			catch (DataSetException x) {
				Unexpected.exception(x);
			};
			extractHeader();
		}

		/// <summary>
		/// The only header write here done under header.Lock(3); the using block releases it even
		/// if setFloat throws.
		/// </summary>
		public void setTimeOrigin(double timeOrigin) {
			using (header.Lock(3)) {
				header.setFloat("timeOrigin", null, new CDouble(timeOrigin));
			};
		}

		public bool HasTimeOrigin {
			get {
                return header.exists("timeOrigin");
			}
		}

		/// <summary>
		/// Returns 0 both when no time origin is stored and when the stored float is null, so 0
		/// alone does not mean absent; HasTimeOrigin tells the cases apart.
		/// </summary>
		public double getTimeOrigin() {
			try {
				if (header.exists("timeOrigin")) {
					CDouble timeOrigin = header.getFloat("timeOrigin");
					return timeOrigin==null ? 0.0 : timeOrigin.doubleValue();

				}
			} catch (DataSetException x) {
				Unexpected.exception(x);
			};
			return 0;
		}

		public double TimeOrigin {
			get { return getTimeOrigin(); }
			set { setTimeOrigin(value); }
		}

		public void setDataVersion(double dataVersion) {
			// Unlike setTimeOrigin, this writes without taking the header lock.
			header.setFloat("dataVersion", (double)dataVersion);
		}

		public bool hasDataVersion() {
			return header.exists("dataVersion");
		}

		/// <summary>
		/// Same rules as getTimeOrigin: 0 when absent or null. hasDataVersion tells an absent value
		/// from a stored 0.
		/// </summary>
		public double getDataVersion() {
			try {
				if (header.exists("dataVersion")) {
                    CDouble dataVersion = header.getFloat("dataVersion");
                    return dataVersion == null ? 0.0 : dataVersion.doubleValue();
                }
			} catch (DataSetException x) {
				Unexpected.exception(x);
			};
			return 0;
		}

        /// <summary>
        /// Adds or replaces any entry except the reserved keys; those throw ArgumentException
        /// before the header is touched.
        /// </summary>
        public void SetHeaderValue(string key, Value value)
        {
            if (Array.IndexOf(ReservedKeys, key) >= 0)
            {
                throw new ArgumentException("The supplied key is a reserved key.", "key");
            }

            header.replaceValue(value, key);
        }

        /// <summary>
        /// Reserved keys throw here too, so the ids and times can be read only through their own
        /// properties.
        /// </summary>
        public Value GetHeaderValue(string key)
        {
            if (Array.IndexOf(ReservedKeys, key) >= 0)
            {
                throw new ArgumentException("Cannot retrieve a value with a reserved key.", "key");
            }

            return header.getValueWeak(key);
        }

        public DataSet Value
        {
            get { return value; }
            set { this.value = value; }
        }

		/// <summary>
		/// Setting the id also sets the revision to the same Guid, as a new file starts out;
		/// RevisionId or NewRevision change the revision alone.
		/// </summary>
		public System.Guid FileId {
			get { return fileId;	}
			set { 
				fileId = revisionId = value;
				header.setString("id", fileId.ToString());
				header.setString("revisionId", revisionId.ToString());
			}
		}

		public System.Guid RevisionId {
			get { return revisionId; }
			set { 
				revisionId = value;
				header.setString("revisionId", revisionId.ToString());
			}
		}

		/// <summary>
		/// Starts a new revision under the same file id and returns the new revision Guid.
		/// </summary>
		public System.Guid NewRevision() {
			revisionId = System.Guid.NewGuid();
			header.setString("revisionId", revisionId.ToString());
			return revisionId;
		}

		/// <summary>
		/// Puts "~$" in front of the name FileUtilities returns (flag false) and keeps it in the
		/// same folder. For folder "C:\d" and name N this gives "C:\d\~$N"; with no folder part it
		/// gives just "~$N".
		/// </summary>
		static private string GetTemporaryFilename(string filepath) {
			string dirPath = FileUtilities.getFolderPathFromFilePath(filepath);
			string filename = "~$" + FileUtilities.getFileNameFromFilePath(filepath, false);
			return dirPath.Length > 0 ? dirPath + "\\" + filename : filename;
		}

        /// <summary>
        /// Parses the preamble in a fixed order: file header, then version, dataVersion, checksum,
        /// externallyModified and filename, each only if its keyword comes next. It then reads the
        /// header dataset and, unless onlyReadHeader is set, the value dataset. A preamble line out
        /// of this order is not recognised here.
        /// </summary>
        static private HeadedValue.ReadHeadedValue ReadHeadedValueFromDataSetStream(DatasetInputStream input, bool onlyReadHeader, KeyFilter keyFilter, 
            IValueCreationListener creationListener, string expectedFileHeader)
        {
            ReadHeadedValue readHeadedValue = new ReadHeadedValue();
            readHeadedValue.binary = (input is BinaryDatasetInputStream);
            // A text stream takes the whole first line as the file header; a binary stream takes
            // one token.
            if (input is StringDatasetInputStream)
            {
                readHeadedValue.fileHeader = ((StringDatasetInputStream)input).readLine();
            } else
            {
                readHeadedValue.fileHeader = input.readToken();
            }

            // A null expectedFileHeader accepts any file header.
            if (expectedFileHeader != null && !expectedFileHeader.Equals(readHeadedValue.fileHeader))
            {
                throw new IOException("Wrong file format: fileHeader didn't match");
            };

            if (input.matchAndEat("version"))
            {
                input.expectToken(":");
                readHeadedValue.version = input.readRawDouble();
                input.setSourceVersion(readHeadedValue.version);
            };

            if (input.matchAndEat("dataVersion"))
            {
                input.expectToken(":");
                readHeadedValue.dataVersion = input.readRawDouble();
            }

            if (input.matchAndEat("checksum"))
            {
                input.expectToken(":");
                // Checksumming is off while the checksum token is read, as the writer turns it off
                // around its placeholder, so neither sum includes that token.
                input.setEnableChecksumming(false);
                string crc32Hex = input.readToken();
                input.setEnableChecksumming(true);
                try
                {
                    // Parsed as a long and then cast, so "ffffffff" (4294967295) becomes -1, the
                    // same int that getChecksum gives for that sum.
                    readHeadedValue.checksum = (int)long.Parse(crc32Hex, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    readHeadedValue.checksumError = true;
                }
            } else  {
                // A missing checksum line counts as an error, which a full read later turns into
                // isExternallyModified.
                readHeadedValue.checksumError = true;
            }

            if (input.matchAndEat("externallyModified"))
            {
                input.expectToken(":");
                string isModifiedString = input.readToken();
                bool isModified = false;
                try
                {
                    // Any text bool.Parse rejects leaves the flag false.
                    isModified = bool.Parse(isModifiedString);
                } catch (Exception)
                {
                }
                readHeadedValue.isExternallyModified = isModified;
            } 

            if (input.matchAndEat("filename"))
            {
                input.expectToken(":");
                input.expectBlockBegin(8);
                readHeadedValue.filename = input.readQuote();
                input.expectBlockEnd(8);
            }

            HeadedValue headedValue = new HeadedValue();
            readHeadedValue.headedValue = headedValue;
            // The header is read through the type registered as "Header"; a null result aborts the
            // read with an IOException.
            headedValue.header = (DataSet)DataTypeManager.readValue("Header", input);
            if (headedValue.header == null)
            {
                throw new IOException("Could not read header");
            }
            input.NotifyReadComplete();

            // Ids missing from the header leave the fields as Guid.Empty. A dataVersion in the
            // header overrides the preamble's value. A DataSetException here is ignored.
            try {
                if (headedValue.header.exists("id"))
                    headedValue.fileId = new System.Guid(headedValue.header.getString("id"));
                if (headedValue.header.exists("revisionId"))
                    headedValue.revisionId = new System.Guid(headedValue.header.getString("revisionId"));
                if (headedValue.hasDataVersion())
                    readHeadedValue.dataVersion = headedValue.getDataVersion();
            } catch (DataSetException) {};
			// The time origin (0 when there is none) and the data version go to the stream before
			// the value is read.
			input.setTimeOrigin(headedValue.getTimeOrigin());
            input.setSourceDataVersion(readHeadedValue.dataVersion);

            if (!onlyReadHeader)
            {
                DataType datasetType;
                // With a key filter the value is read through a FilteredDataSetType; otherwise
                // through the ordinary DataSet type.
                if (keyFilter != null)
                {
                    datasetType = new FilteredDataSetType(keyFilter);
                }
                else
                {
                    datasetType = DataSetType.getType();
                }

                CreationContext creationContext = new CreationContext();
                creationContext.basePath = "";
                creationContext.creationListener = creationListener;

                headedValue.value = (DataSet)datasetType.readValue(input, creationContext);
                if (headedValue.value == null)
                {
                    throw new IOException("Could not read file");
                }

                // Compared only after the whole value is read, when the stream's running checksum
                // covers all checksummed input. A header-only read never compares, so its
                // checksumError reflects only the checksum line itself.
                if (!readHeadedValue.checksumError)
                {
                    int calcChecksum = input.getChecksum();
                    if (calcChecksum != readHeadedValue.checksum)
                    {
                        readHeadedValue.checksumError = true;
                    }
                }

                if (readHeadedValue.checksumError)
                {
                    readHeadedValue.isExternallyModified = true;
                }
            } // !onlyReadHeader;

            TableValue.flushTemporaryArrays();

            return readHeadedValue;
        }

        /// <summary>
        /// True when the first four bytes are 0, 1, 2, 3, the marker WriteHeadedValue writes before
        /// binary output; the array must hold at least four bytes.
        /// </summary>
        static public bool IsBinaryMagic(byte[] byteArray)
        {
            return byteArray[0] == 0 && byteArray[1] == 1 && byteArray[2] == 2 && byteArray[3] == 3;
        }
        /// <summary>
        /// ASCII reads nothing from the stream. Binary consumes four bytes and throws if they are
        /// not the magic. Detect consumes them when they match and otherwise seeks back, so Detect
        /// needs a stream that supports Position and Seek.
        /// </summary>
        static private DatasetInputStream CreateDatasetInputStream(Stream inputStream,
            DataSetStreamType streamType)
        {
            bool binary = false;
            switch (streamType)
            {
                case DataSetStreamType.ASCII:
                    binary = false;
                    break;
                case DataSetStreamType.Binary:
                    binary = true;
                    byte[] maybeMagicBytes = new byte[4];
                    inputStream.Read(maybeMagicBytes, 0, 4);
                    if (!IsBinaryMagic(maybeMagicBytes)) {
                        throw new DatasetStreamException("Stream is not binary, contrary to assertion");
                    }
                    break;
                case DataSetStreamType.Detect:
                    long currentPosition= inputStream.Position;
                    byte[] maybeMagicBytes2 = new byte[4];
                    inputStream.Read(maybeMagicBytes2, 0, 4);
                    if (IsBinaryMagic(maybeMagicBytes2)) {
                        binary = true;
                    }
                    else {
                        inputStream.Seek(currentPosition, SeekOrigin.Begin);
                    }
                    break;
            }

            if (binary)
            {
                return new BinaryDatasetInputStream(inputStream);
            }
            return new StringDatasetInputStream(inputStream);
        }
        /// <summary>
        /// Always read as ASCII: if the string's UTF-8 bytes begin with the magic, the byte-array
        /// overload throws. Unlike the file and stream readers, this one does not call
        /// ThreadReadContext.
        /// </summary>
        static public HeadedValue.ReadHeadedValue ReadHeadedValueFromString(string dataString, bool onlyReadHeader, KeyFilter keyFilter, 
            IValueCreationListener creationListener, string expectedFileHeader)
        {
            DatasetInputStream input = CreateDatasetInputStream(dataString, DataSetStreamType.ASCII);
            return ReadHeadedValueFromDataSetStream(input, onlyReadHeader, keyFilter, creationListener, expectedFileHeader);
        }

        static private DatasetInputStream CreateDatasetInputStream(string dataString,
            DataSetStreamType streamType)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] byteArray = utf8.GetBytes(dataString);
            return CreateDatasetInputStream(byteArray, streamType);
        }

        /// <summary>
        /// Fewer than four bytes always count as text. Binary data is wrapped in a packet whose
        /// start skips the magic. Detect accepts either form, while ASCII and Binary throw on a
        /// mismatch.
        /// </summary>
        static private DatasetInputStream CreateDatasetInputStream(byte[] byteArray, DataSetStreamType streamType)
        {
            if (byteArray.Length >= 4 && IsBinaryMagic(byteArray))
            {
                if (streamType == DataSetStreamType.ASCII)
                {
                    throw new DatasetStreamException("Expecting ASCII Stream");
                }

                UnmanagedPacket packet = new UnmanagedPacket(byteArray);
                packet.start = 4; // Skip magic bytes
                ExtractBuffer buffer = new ExtractBuffer(packet);
                return new BinaryDatasetInputStream(buffer);
            } else
            {
                if (streamType == DataSetStreamType.Binary)
                {
                    throw new DatasetStreamException("Expecting Binary Stream");
                }
                return new StringDatasetInputStream(byteArray);
            }
        }

        /// <summary>
        /// Opens the file read-only and reads it with no creation listener. An IOException passes
        /// out unchanged; any other exception is wrapped in an IOException that names the file. The
        /// finally disposes both streams and closes the ThreadReadContext bracket; pending
        /// read-complete handlers run only on success, once the depth returns to 0.
        /// </summary>
        private static HeadedValue.ReadHeadedValue ReadHeadedValueUnreliable(string filename, bool onlyReadHeader, 
            KeyFilter keyFilter, string expectedFileHeader, DataSetStreamType streamType)
		{
			Stream fileStream = null;
			DatasetInputStream input = null;

			bool success = false;
			try
            {
                ThreadReadContext.ReadBegun();

                fileStream = new FileStream(filename, FileMode.Open, System.IO.FileAccess.Read);
                input = CreateDatasetInputStream(fileStream, streamType);

                HeadedValue.ReadHeadedValue readHeadedValue = ReadHeadedValueFromDataSetStream(input, onlyReadHeader, keyFilter, null, expectedFileHeader);
                readHeadedValue.filename = filename;
                success = true;
                return readHeadedValue;
			}
			catch (IOException) {
				throw;
			}
			catch (Exception x) {
                throw new IOException("Could not parse file: " + filename, x);
			} finally
            {
                if (input != null)
                {
                    ((IDisposable)input).Dispose();
                }
                if (fileStream != null) {
                    fileStream.Close();
                }

                if (success) {
                    ThreadReadContext.ReadComplete();
                }
                else {
                    ThreadReadContext.ReadFailed();
                }
            }
		}

        /// <summary>
        /// If the path cannot be read for any reason, this tries its "~$" file, the name
        /// WriteHeadedValue writes to before moving it into place. If that fails too, the bare
        /// throw rethrows the first exception, not the "~$" file's.
        /// </summary>
        private static HeadedValue.ReadHeadedValue readHeadedValue(string filename, bool onlyReadHeader, KeyFilter keyFilter, string expectedFileHeader, DataSetStreamType streamType)
		{
			try {
                HeadedValue.ReadHeadedValue readHeadedValue = ReadHeadedValueUnreliable(filename, onlyReadHeader, keyFilter, expectedFileHeader, streamType);
                readHeadedValue.filepath = filename;
                return readHeadedValue;
			} catch (Exception) {
				string tempFilename = GetTemporaryFilename(filename);
                try
                {
                    HeadedValue.ReadHeadedValue readHeadedValue = ReadHeadedValueUnreliable(tempFilename, onlyReadHeader, keyFilter, expectedFileHeader, streamType);
                    readHeadedValue.filepath = tempFilename;
                    return readHeadedValue;
                }
                catch (Exception)
                {
                }
                throw;
			}
		}

        /// <summary>
        /// Any failure, an IOException included, is reported to Unexpected.exception and replaced
        /// by an IOException with no inner exception.
        /// </summary>
        private static HeadedValue.ReadHeadedValue ReadHeadedValueFromStream(Stream inputStream, bool onlyReadHeader, 
            KeyFilter keyFilter, IValueCreationListener creationListener, string expectedFileHeader, DataSetStreamType streamType)
        {
            DatasetInputStream input = null;

            bool success = false;
            try
            {
                ThreadReadContext.ReadBegun();

                input = CreateDatasetInputStream(inputStream, streamType);
                HeadedValue.ReadHeadedValue readHeadedValue = ReadHeadedValueFromDataSetStream(input, onlyReadHeader, keyFilter, creationListener, expectedFileHeader);
                success = true;
                return readHeadedValue;
            }
            catch (Exception x)
            {
                Unexpected.exception(x);
                throw new IOException("Could not parse stream");
            } finally
            {
                if (input != null)
                {
                    input.Dispose();
                }
                if (success) {
                    ThreadReadContext.ReadComplete();
                } else{
                    ThreadReadContext.ReadFailed();
                }
            }
        }


        /// <summary>
        /// Reads only the preamble and header, with Detect, so the value is skipped and the
        /// checksum is never compared.
        /// </summary>
        public static HeadedValue.ReadHeadedValue readHeader(string filename, string expectedFileHeader)
		{
			return readHeadedValue(filename, true, null, expectedFileHeader, DataSetStreamType.Detect);
		}

        public static HeadedValue.ReadHeadedValue readHeadedValue(string filename, string expectedFileHeader)
		{
			return readHeadedValue(filename, false, null, expectedFileHeader, DataSetStreamType.Detect);
		}

        public static HeadedValue.ReadHeadedValue readHeadedValue(string filename, KeyFilter keyFilter, string expectedFileHeader)
		{
			return readHeadedValue(filename, false, keyFilter, expectedFileHeader, DataSetStreamType.Detect);
		}

        /// <summary>
        /// The public stream overloads differ only in passing a key filter and a creation listener;
        /// all of them read the full value.
        /// </summary>
        public static HeadedValue.ReadHeadedValue ReadHeadedValueFromStream(Stream stream, string expectedFileHeader, DataSetStreamType streamType)
        {
            return ReadHeadedValueFromStream(stream, false, null, null, expectedFileHeader, streamType);
        }

        public static HeadedValue.ReadHeadedValue ReadHeadedValueFromStream(Stream stream, KeyFilter keyFilter, string expectedFileHeader, DataSetStreamType streamType)
        {
            return ReadHeadedValueFromStream(stream, false, keyFilter, null, expectedFileHeader, streamType);
        }

        public static HeadedValue.ReadHeadedValue ReadHeadedValueFromStream(Stream stream, KeyFilter keyFilter, IValueCreationListener creationListener, string expectedFileHeader,
            DataSetStreamType streamType)
        {
            return ReadHeadedValueFromStream(stream, false, keyFilter, creationListener, expectedFileHeader, streamType);
        }

		static public void PlainWriteValue(Value val, DatasetOutputStream destination, IValueWrittenListener writeListener) {
			WriteContext writeContext = PlainWriteContext.CreateWriteContext(writeListener);
			val.InternalInitializeAndWriteData(destination, writeContext);
		}

        /// <summary>
        /// Writes in the order the reader parses. The checksum slot is filled last: its stream
        /// position is noted, eight X's are written with checksumming off, and the real sum is
        /// written over them once all data is out.
        /// </summary>
        static public void WriteHeadedValue(Stream outputStream, HeadedValue headedValue, 
			IValueWrittenListener writeListener, string fileHeader, bool isExternallyModified, 
            string headerFilename, bool binary)
        {
            // The magic goes straight to the stream before baseStreamPosition is taken, so
            // checksumPos, computed from the output's own position, stays an absolute stream
            // offset.
            if (binary)
            {
                // Write magic number 0123 for binary stream
                outputStream.Write(new byte[] { 0, 1, 2, 3 }, 0, 4);
            }
            int baseStreamPosition = (int)outputStream.Position;

            DatasetOutputStream output;
            if (binary)
            {
                output = new BinaryDatasetOutputStream(outputStream);
            }
            else
            {
                output = new StringDatasetOutputStream(outputStream);
            }

            output.writeToken(fileHeader);
            output.endLine();
            output.writeToken("version");
            output.writeToken(":");
            output.writeRawDouble(VERSION);
            output.endLine();
            output.writeToken("checksum");
            output.writeToken(":");
            output.setEnableChecksumming(false);
            int checksumPos = output.getPosition() + baseStreamPosition;
            output.writeToken("XXXXXXXX");
            output.setEnableChecksumming(true);
            output.endLine();

            // Written only when true; the reader treats a missing line as false.
            if (isExternallyModified)
            {
                output.writeToken("externallyModified");
                output.writeToken(":");
                output.writeToken("true");
                output.endLine();
            }

            if (headerFilename != null)
            {
                output.writeToken("filename");
                output.writeToken(":");
                output.beginBlock(8);
                output.writeQuote(headerFilename);
                output.endBlock(8);
                output.endLine();
            }

            // The header is written with no write listener; only the value's writes reach
            // writeListener.
            PlainWriteValue(headedValue.header, output, null);
			// Text output gets the time origin after the header and before the value, and only
			// when the header has one.
			if (headedValue.HasTimeOrigin && output is StringDatasetOutputStream)
				((StringDatasetOutputStream)output).setTimeOrigin(headedValue.getTimeOrigin());
            output.endLine();

            PlainWriteValue(headedValue.value, output, writeListener);

            output.flush();

            int checksum = output.getChecksum();

            // The mask widens the int to long, so a negative sum prints as unsigned hex, e.g. -1
            // gives "ffffffff". Shorter strings are left-padded with zeros to eight, e.g. 0x1a2b
            // gives "00001a2b", the same length as the "XXXXXXXX" placeholder.
            string checksumString = (checksum & 0xFFFFFFFF).ToString("x");
            int checksumStringLen = checksumString.Length; // Should be 8

            StringBuilder checksumStringBuilder = new StringBuilder();
            int pad = 8 - checksumStringLen;
            while (--pad >= 0)
            {
                checksumStringBuilder.Append('0');
            }
            checksumStringBuilder.Append(checksumString);
            checksumString = checksumStringBuilder.ToString();

            StringUtilities.toBytes(checksumString);

            // Seeks the underlying stream back to the placeholder, after the flush above, and
            // writes the eight-character sum over it, so nothing after it moves; the stream must
            // support seeking.
            outputStream.Seek(checksumPos, SeekOrigin.Begin);
            output.writeToken(checksumString);
            output.flush();
        }

        /// <summary>
        /// Text-only form with no write listener.
        /// </summary>
        static public void WriteHeadedValue(Stream outputStream, HeadedValue headedValue, string fileHeader, bool isExternallyModified, string headerFilename)
        {
            WriteHeadedValue(outputStream, headedValue, null, fileHeader, isExternallyModified, headerFilename, false);
        }

        static private void WriteHeadedValueUnreliable(string filename, HeadedValue headedValue, 
			string fileHeader, bool isExternallyModified, bool binary)
		{
            // FileMode.Create truncates any existing file, so a retry starts from an empty file.
            using (Stream fileStream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite))
            {
                WriteHeadedValue(fileStream, headedValue, null, fileHeader, isExternallyModified, null, binary);
                fileStream.Flush();
            }
		}

        /// <summary>
        /// Writes to the "~$" file first and moves it over the target only once it exists and,
        /// where a retry loop ran, is not empty.
        /// </summary>
        static public void WriteHeadedValue(string filename, HeadedValue headedValue, string fileHeader, bool isExternallyModified, bool binary)
		{
			string tempFilename = GetTemporaryFilename(filename);
			int tryCount = 0;
			// Up to three attempts. An empty temporary file is deleted and written again. A "~$"
			// file that already exists is removed first, so only new data is moved into place.
			File.Delete(tempFilename);
			while (!FF.FileExists(tempFilename) && tryCount++ < 3) {
				WriteHeadedValueUnreliable(tempFilename, headedValue, fileHeader, isExternallyModified, binary);
				Thread.Sleep(10); // Workaround against lazy filesystems

                long size = FF.GetFileSize(tempFilename);
                if (size>0) // Writing succeeded
                    break;
				else if(size == 0)
				{
					File.Delete(tempFilename);
				}
			}
			// When no "~$" file remains, the target file has not been touched.
			if (!FF.FileExists(tempFilename))
				throw new IOException("Could not write file: " + filename);
			// The target is deleted first because File.Move will not overwrite an existing file;
			// between the two calls only the "~$" file holds the data, and the reader falls back
			// to it.
			File.Delete(filename);
			File.Move(tempFilename, filename);
		}

        static public void writeHeadedValue(string filename, HeadedValue headedValue, string fileHeader, bool isExternallyModified)
        {
            WriteHeadedValue(filename, headedValue, fileHeader, isExternallyModified, false);
        }

        static public void WriteBinaryHeadedValue(string filename, HeadedValue headedValue, string fileHeader,
            bool isExternallyModified)
        {
            WriteHeadedValue(filename, headedValue, fileHeader, isExternallyModified, true);
        }
	}
}
