/*
 * Runs the converter's Main inside the test process and checks what it prints. One test turns a
 * binary results file into ASCII and back; the other checks that a missing input is refused and no
 * output is written.
 */
using System;
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;
using Converter = GaltaVan.LabAssistant.DataSetFileConverter.DataSetFileConverter;

namespace GaltaVan.Tests.Results
{
	public class DataSetFileConverterTests
	{
		/// <summary>
		/// Captures everything Main writes to the console. The finally block restores Console.Out
		/// even if Main throws, so later tests print normally.
		/// </summary>
		static string Run(params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Converter.Main(args);
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Test]
		public void ResultsFileIsConvertedToAsciiAndBack()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			DataSet results = new DataSet();
			TableValue table = new TableValue();
			IDoubleVector time = table.addDoubleColumn("time");
			time.Add(1.0);
			time.Add(2.5);
			results.addDataSet(null, "dataSeries", "Data series").addValue(table, "signal", "Signal");
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			string binary = Path.Combine(dir, "run.rslt"), ascii = Path.Combine(dir, "run.txt"), back = Path.Combine(dir, "back.rslt");
			try
			{
				// The suite saves results files in the binary format.
				new ResultsDocument(results).SaveAs(new DiskFile(binary), new LabAssistantResultsFileWriter());

				// Asking "a-b" on a binary file is refused with a message. Then "b-a" writes the
				// ASCII file, whose text starts with the format's header, and "a-b" converts it
				// back to binary.
				StringAssert.Contains("Input was not ASCII", Run(binary, "a-b", ascii));
				StringAssert.Contains("File converted", Run(binary, "b-a", ascii));
				StringAssert.StartsWith("Lab Assistant Results", File.ReadAllText(ascii));
				StringAssert.Contains("File converted", Run(ascii, "a-b", back));

				ResultsDocument read = (ResultsDocument)new LabAssistantResultsFileReader().ReadDocument(new DiskFile(back));
				// The second time value, 2.5, must survive both conversions unchanged.
				Assert.AreEqual(2.5, ((TableValue)read.RootData.getValue("dataSeries.signal")).getDoubleColumn("time")[1]);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Test]
		public void MissingFileIsRefusedAndNothingWritten()
		{
			string missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

			// The input path was never created, so the exception is caught and printed, and the
			// output path must still not exist afterwards.
			string output = Run(missing, "flip", missing + ".out");

			StringAssert.StartsWith("Caught exception: System.IO.FileNotFoundException", output);
			Assert.IsFalse(File.Exists(missing + ".out"));
		}
	}
}
