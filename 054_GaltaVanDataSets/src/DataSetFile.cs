/*
 * Reads and writes whole files as raw bytes, as strings with one char per byte, or as a DataSet in
 * DataTypeManager text form. The file-level helpers open a FileStream and pass it to a
 * stream-level reader or writer. They dispose the stream through using, even if that call throws.
 * readDataSetFile builds on readByteArrayFile and the DataTypeManager parser, while
 * writeDataSetFile writes the DataSet's ToString text through writeStringFile.
 */
using System;
using System.IO;

namespace GaltaVan.DataSets
{
    public class DataSetFile
    {
        /// <summary>
        /// Sizes the buffer from the stream's total Length and fills it with a single Read, so the
        /// stream must support Length and is expected to sit at its start.
        /// </summary>
        static public byte[] readByteArray(Stream input)
        {
            int length = (int)input.Length;
            byte[] bytes = new byte[length];
            input.Read(bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Each byte is widened to one char with no multi-byte decoding, so bytes 0x41 0x42 give
        /// "AB", and a byte above 0x7F becomes the char with the same code.
        /// </summary>
        static public String readString(Stream input)
        {
            int length = (int)input.Length;
            byte[] bytes = new byte[length];
            input.Read(bytes, 0, length);
            char[] chars = new char[length];
            for (int i = 0; i < length; i++) {
                chars[i] = (char)bytes[i];
            }
            String rc = new String(chars);
            return rc;
        }

        public static void writeString(Stream output, String data)
        {
            byte[] bytes = GaltaVan.Util.StringUtilities.toBytes(data);
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// FileMode.Open fails if the file does not exist rather than creating it.
        /// </summary>
        public static Stream openInputStream(String filename)
        {
            FileStream input = new FileStream(filename, FileMode.Open,
                FileAccess.Read);
            return input;
        }

        static public byte[] readByteArrayFile(String filename)
        {
            using (Stream input = openInputStream(filename)) {
                return readByteArray(input);
            }
        }

        static public String readStringFile(String filename)
        {
            using (Stream input = openInputStream(filename)) {
                return readString(input);
            }
        }

        /// <summary>
        /// FileMode.Create makes a new file or truncates an existing one to zero length.
        /// </summary>
        public static Stream createOutputStream(String filename)
        {
            FileStream output = new FileStream(filename, FileMode.Create,
            FileAccess.Write);
            return output;
        }

        public static void writeDataFile(String filename, byte[] data)
        {
            using (Stream output = createOutputStream(filename)) {
                output.Write(data, 0, data.Length);
            }
        }

        public static void writeStringFile(String filename, String data)
        {
            using (Stream output = createOutputStream(filename)) {
                writeString(output, data);
            }
        }

        /// <summary>
        /// Reads a file containing the DataTypeManager string representation
        /// of a DataSet
        /// </summary>
        /// <param name="fileName">The name of the file to read</param>
        public static DataSet readDataSetFile(String fileName)
        {
            // The whole file is loaded into memory before parsing starts.
            byte[] bytes = readByteArrayFile(fileName);
            using(StringDatasetInputStream sds = new StringDatasetInputStream(bytes))
            {
                try
                {
                    // Any failure while parsing is replaced by an IOException naming the file, and
                    // so is a top-level value that is not a DataSet and fails the cast.
                    NamedValue dataSetVal = DataTypeManager.readValue(sds);
                    return (DataSet)dataSetVal.value;
                }
                catch (Exception)
                {
                    throw new IOException("Could not parse file: " +
                        fileName);
                }
            }
        }

        /// <summary>
        /// Writes a file containing the DataTypeManager string representation
        /// of a DataSet.
        /// </summary>
        /// <param name="fileName">The name of the file to write</param>
        public static void writeDataSetFile(String fileName, DataSet value)
        {
            // ToString runs before the file is opened, so a null value throws without creating or
            // truncating the file.
            String str = value.ToString();
            writeStringFile(fileName, str);
        }
    }
}
