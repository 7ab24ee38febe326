/*
 * Writes convolution parameters to a binary file and reads them back. read expects exactly the
 * layout write produces: three Int32 header values, an Int32 element count, that many doubles,
 * then the offset double.
 */
using System.IO;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    /// <summary>
    /// Plain field container. read fills every field; write reads convolutionArray.Length, so the
    /// array must be set before writing.
    /// </summary>
    public class ConvolutionData
    {
        public ConvolutionData()
        {
        }
        public int historyLength;
        public int nonReducedHistory;
        public int reductionHalfCount;
        public double[] convolutionArray;
        public double offset;
        
        /// <summary>
        /// Stores convolution data in a binary file.
        /// </summary>
        public static void write(ConvolutionData data, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                BinaryWriter w = new BinaryWriter(fs);
                w.Write(data.historyLength);
                w.Write(data.nonReducedHistory);
                w.Write(data.reductionHalfCount);
                // The count goes ahead of the elements so read can size the array before reading
                // them. An empty array writes a count of zero and no elements.
                w.Write(data.convolutionArray.Length);
                for (int n = 0; n < data.convolutionArray.Length; n++)
                {
                    w.Write(data.convolutionArray[n]);
                }
                w.Write(data.offset);
                // Closing the writer flushes its buffered bytes to the file.
                w.Close();
                fs.Close();
            }
            catch (IOException e)
            {
                // IO failures while creating or writing the file are passed to
                // Unexpected.exception instead of reaching the caller.
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Loads convoltion data from a file.
        /// </summary>
        /// <param name="filename">File to read from</param>
        /// <returns>Returns the loaded ConvolutionData object</returns>
        public static ConvolutionData read(string filename)
        {
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                using (BinaryReader r = new BinaryReader(fs))
                {
                    ConvolutionData data = new ConvolutionData();
                    data.historyLength = r.ReadInt32();
                    data.nonReducedHistory = r.ReadInt32();
                    data.reductionHalfCount = r.ReadInt32();
                    // Fields must be read in the same order write used. A file shorter than its
                    // declared count raises EndOfStreamException, which is an IOException, so the
                    // method then returns null.
                    int length = r.ReadInt32();
                    data.convolutionArray = new double[length];
                    for (int n = 0; n < length; n++)
                    {
                        data.convolutionArray[n] = r.ReadDouble();
                    }
                    data.offset = r.ReadDouble();
                    return data;
                }
            }
            catch (IOException)
            {
            }
            // Reached only when opening or reading failed with an IOException, so callers must
            // handle a null result.
            return null;
        }
    }
}
