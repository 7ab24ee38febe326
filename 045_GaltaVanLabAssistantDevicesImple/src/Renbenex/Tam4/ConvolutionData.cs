/*
 * Saves and loads a ConvolutionData record as a flat binary file through BinaryWriter and
 * BinaryReader. write stores the three ints, the array length, every array element and offset, in
 * that order. read pulls them back in the same order, so a new field must go at the same position
 * in both methods. read returns null on any IOException, including a missing or truncated file.
 */
using System;
using System.IO;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
    public class ConvolutionData
    {
        public int historyLength;
        public int nonReducedHistory;
        public int reductionHalfCount;
        public double[] convolutionArray;
        public double offset;

        /// <summary>
        /// FileMode.Create overwrites an existing file. An IOException is passed to
        /// Unexpected.exception rather than thrown, so the caller gets no error back.
        /// convolutionArray must be non-null, because its Length is written first.
        /// </summary>
        public static void write(ConvolutionData data, String filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);

                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(data.historyLength);
                bw.Write(data.nonReducedHistory);
                bw.Write(data.reductionHalfCount);
                // The length prefix lets read size the array before it reads the elements. An
                // empty array writes just a zero here, and read then builds a zero-length array.
                bw.Write(data.convolutionArray.Length);
                for (int i = 0; i < data.convolutionArray.Length; i++)
                    bw.Write(data.convolutionArray[i]);
                bw.Write(data.offset);
                bw.Close();
                fs.Close();
            }
            catch (IOException ioe)
            {
                GaltaVan.Util.Unexpected.exception(ioe);
            }
        }

        public static ConvolutionData read(String filename)
        {
            try
            {

                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader br = new BinaryReader(fs);
                    ConvolutionData data = new ConvolutionData();
                    data.historyLength = br.ReadInt32();
                    data.nonReducedHistory = br.ReadInt32();
                    data.reductionHalfCount = br.ReadInt32();
                    int length = br.ReadInt32();
                    data.convolutionArray = new double[length];
                    for (int i = 0; i < length; i++)
                        data.convolutionArray[i] = br.ReadDouble();
                    data.offset = br.ReadDouble();
                    return data;
                }

            }
            catch(IOException)
            {
            }
            return null;
        }
    }
}
