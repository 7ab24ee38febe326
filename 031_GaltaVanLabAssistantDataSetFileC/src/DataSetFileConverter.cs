/*
 * Command-line tool that reads a headed-value data set file and writes it back as ASCII or binary.
 * Main initializes the core, loads add-on packages and registers two value types, then hands the
 * arguments to ProcessArgs. ProcessArgs picks out one conversion flag and up to two file names and
 * calls Convert. Convert reads the source once, writes the destination according to the
 * conversion, and prints how long reading and writing took. Any exception ends up printed by Main.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.DataSetFileConverter
{

	/// <summary>
	/// Conversion chosen by a command-line flag; None also marks an argument that is not a flag.
	/// </summary>
	public enum DataSetFileConversion
	{
		None,
		AnythingToASCII,
		BinaryToASCII,
		AnythingToBinary,
		ASCIIToBinary,
		Flip
	};

	public class DataSetFileConverter
	{
		private static string usage = "Usage:\nConvert sourcefile X destFile\nConvert X file\nwhere X is one of\na-b: Convert ASCII file to binary\n-b:  Rewrite binary file\nb-a: Convert binary file to ASCII\n-a:  Rewrite ASCII file\nflip: Convert ASCI file to binary or binary file to ASCII\n";

		public static void Convert(string sourceFilename, DataSetFileConversion conversion, string destFilename)
		{
			DateTime startRead = DateTime.Now;
			// Reading finishes before the switch writes anything, and the reader's Binary flag
			// tells which format the source was in.
			HeadedValue.ReadHeadedValue reader = HeadedValue.readHeadedValue(sourceFilename, null, null);
			DateTime endRead = DateTime.Now;
			DateTime startWrite = DateTime.Now;

            // A None conversion matches no case, so nothing is written, yet the timings are still
            // printed.
            switch (conversion)
            {
                case DataSetFileConversion.BinaryToASCII:
                    if (reader.Binary)
                    {
                        // The strict variants only check the source format and then jump to the
                        // unconditional writer case below.
                        goto case DataSetFileConversion.AnythingToASCII;
                    }
                    else
                    { 
                        throw new DatasetStreamException("Input was not binary");
                    }

                case DataSetFileConversion.AnythingToASCII:
                    HeadedValue.writeHeadedValue(destFilename, reader.HeadedValue, reader.FileHeader, reader.IsExternallyModified);
                    break;

                case DataSetFileConversion.ASCIIToBinary:
                    if (!reader.Binary)
                    {
                        goto case DataSetFileConversion.AnythingToBinary;
                    }
                    else
                    {
                        throw new DatasetStreamException("Input was not ASCII");
                    }

                case DataSetFileConversion.AnythingToBinary:
                    HeadedValue.WriteBinaryHeadedValue(destFilename, reader.HeadedValue, reader.FileHeader, reader.IsExternallyModified);
                    break;
                case DataSetFileConversion.Flip:
                    // Flip writes the opposite of the source's format.
                    if (reader.Binary)
                    {
                        HeadedValue.writeHeadedValue(destFilename, reader.HeadedValue, reader.FileHeader, reader.IsExternallyModified);
                    }
                    else
                    {
                        HeadedValue.WriteBinaryHeadedValue(destFilename, reader.HeadedValue, reader.FileHeader, reader.IsExternallyModified);
                    }
                    break;
            }
			
			DateTime endWrite = DateTime.Now;
			TimeSpan durationRead = endRead - startRead;
			TimeSpan durationWrite = endWrite - startWrite;
			Console.WriteLine("Read duration: " + durationRead.TotalSeconds);
			Console.WriteLine("Write duration: " + durationWrite.TotalSeconds);
		}

		private static DataSetFileConversion ParseConversion(string arg)
		{
			// Flags match regardless of case, so "A-B" gives ASCIIToBinary; any other string gives
			// None and is then treated as a file name.
			string str = arg.ToLower();
			if (str.Equals("-a"))
			{
				return DataSetFileConversion.AnythingToASCII;
			}
			else if (str.Equals("b-a"))
			{
				return DataSetFileConversion.BinaryToASCII;
			}
			else if (str.Equals("-b"))
			{
				return DataSetFileConversion.AnythingToBinary;
			}
			else if (str.Equals("a-b"))
			{
				return DataSetFileConversion.ASCIIToBinary;
			}
            else if (str.Equals("flip"))
            {
                return DataSetFileConversion.Flip;
            }
            else
				return DataSetFileConversion.None;

		}

		/// <summary>
		/// Returns the text for Main to print: the usage text on bad arguments, otherwise a
		/// confirmation after Convert has run.
		/// </summary>
		private static string ProcessArgs(string[] args)
		{
			if ((args.Length < 2) || (args.Length > 3))
				return usage;

			DataSetFileConversion conversion = DataSetFileConversion.None;
			string sourceName = "";
			string destName = "";
			foreach (string arg in args)
			{
				// Argument order does not matter: with several flags the last one wins, the first
				// non-flag is the source, and any later non-flag becomes the destination, e.g.
				// {"x", "a-b", "y"} gives source x and destination y.
				if (DataSetFileConverter.ParseConversion(arg) != DataSetFileConversion.None)
					conversion = DataSetFileConverter.ParseConversion(arg);
				else
					if (sourceName.Length == 0)
						sourceName = arg;
					else
						destName = arg;
			}
			if ((conversion == DataSetFileConversion.None) || (sourceName.Length == 0))
				return usage;

			// In the two-argument form, e.g. {"in.dat", "-a"}, the destination is the source
			// itself, so the file is rewritten in place.
			if (destName.Length == 0)
				destName = sourceName;
			DataSetFileConverter.Convert(sourceName, conversion, destName);
			return "File converted";
		}

		public static void Main(string[] args)
		{
			try {
				// These setup calls all run before ProcessArgs, so they are done before any file
				// is read.
				LabAssistantCore.Init(ApplicationType.Console);
				LabAssistantCore.LoadAndInitAddOnPackages();
				PolynomialBaselineDefinition.registerType();
				TableSectionsValue.registerType();
                
                string output = ProcessArgs(args);
                if (output != null)
                {
                    Console.WriteLine(output);
                }
			}
			catch (Exception e)
			{
                // A format mismatch thrown by Convert is also caught here, and Main then returns
                // normally.
                Console.WriteLine("Caught exception: " + e.ToString());
			}
		}

	}
}
