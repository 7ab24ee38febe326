/*
 * Checks how data sets reach files and come back. DataSetFile writes and reads a DataSet with
 * scalar values and a TableValue, and HeadedValue writes text and binary files.
 * DataSetStreamPacker packs a newer stream against an older one, and ValuePathDiver splits value
 * paths into keys. PrimitiveTypes.registerTypes is called before any DataSet is written. Every
 * file goes to a temporary path that a finally block deletes.
 */
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.DataSets
{
	public class DataSetFileTests
	{
		[Test]
		public void DataSetWithTableIsWrittenToFileAndReadBack()
		{
			PrimitiveTypes.registerTypes();
			DataSet written = new DataSet();
			written.setFloat("temperature", 25.125);
			written.setInteger("channel", 3);
			// The embedded double quotes must survive writing and reading unchanged.
			written.setString("sample", null, "Glycine \"A\"");
			TableValue table = new TableValue();
			IDoubleVector time = table.addDoubleColumn("time");
			StringVector note = table.addStringColumn("note");
			IDoubleVector power = table.addDoubleColumn("power");
			// This loop gives three rows: time 0, 0.5 and 1.0, and power 0, -1.25e-6 and -2.5e-6.
			// The asserts check row 2, and row 1 for the note.
			for (int i = 0; i < 3; i++)
			{
				time.Add(i * 0.5);
				note.Add("row " + i);
				power.Add(-1.25e-6 * i);
			}
			written.addValue(table, "signal");

			string path = Path.GetTempFileName();
			try
			{
				DataSetFile.writeDataSetFile(path, written);
				DataSet read = DataSetFile.readDataSetFile(path);

				Assert.AreEqual(25.125, read.getRawFloat("temperature"));
				Assert.AreEqual(3, read.getRawInteger("channel"));
				Assert.AreEqual("Glycine \"A\"", read.getString("sample"));
				TableValue readTable = (TableValue)read.getValue("signal");
				Assert.AreEqual(3, readTable.getHeight());
				Assert.AreEqual(1.0, readTable.getDoubleColumn("time")[2]);
				Assert.AreEqual("row 1", readTable.getStringColumn("note")[1]);
				// Only power is compared with a tolerance. The temperature and time values are
				// exact binary fractions, but -2.5e-6 is not.
				Assert.AreEqual(-2.5e-6, readTable.getDoubleColumn("power")[2], 1e-18);
			}
			finally
			{
				File.Delete(path);
			}
		}

		// A double column shorter than a later one: the later column's last value stays its own.
		[Test]
		public void LaterDoubleColumnKeepsItsValuesPastAShorterEarlierOne()
		{
			PrimitiveTypes.registerTypes();
			DataSet written = new DataSet();
			TableValue table = new TableValue();
			IDoubleVector shorter = table.addDoubleColumn("a");
			IDoubleVector longer = table.addDoubleColumn("b");
			shorter.Add(1.0);
			longer.Add(10.0);
			longer.Add(20.0);
			written.addValue(table, "signal");

			string path = Path.GetTempFileName();
			try
			{
				DataSetFile.writeDataSetFile(path, written);
				TableValue readTable = (TableValue)DataSetFile.readDataSetFile(path).getValue("signal");
				Assert.AreEqual(1.0, readTable.getDoubleColumn("a")[0]);
				// b[1] being 20.0 shows that b's second value is neither lost nor overwritten
				// where a has no second row.
				Assert.AreEqual(20.0, readTable.getDoubleColumn("b")[1]);
			}
			finally
			{
				File.Delete(path);
			}
		}

		// A revision kept in the results database as a full copy (its format changed from binary to
		// text) is rebuilt from a stream that hands out its bytes in pieces, as a zip entry does.
		[Test]
		public void RevisionKeptAsFullCopyIsRebuiltFromAStreamThatReadsInPieces()
		{
			// older and newer share no content, which is the case where a full copy is kept. The
			// 3003 bytes of newer are more than one 1000-byte piece.
			byte[] older = { 0, 1, 2, 3, 7, 7, 7, 7 };
			byte[] newer = System.Text.Encoding.ASCII.GetBytes(new string('x', 3000) + "end");
			MemoryStream delta = new MemoryStream();
			DataSetStreamPacker.Pack(new MemoryStream(older), new MemoryStream(newer), delta);

			MemoryStream rebuilt = new MemoryStream();
			// Unpack reads the delta through PieceStream, so it has to keep reading until it has
			// what it needs rather than rely on one Read call.
			DataSetStreamPacker.Unpack(new MemoryStream(older), new PieceStream(delta.ToArray()), rebuilt);

			Assert.AreEqual(newer, rebuilt.ToArray());
		}

		[Test]
		public void FloatQuantitySurvivesABinaryFile()
		{
			PrimitiveTypes.registerTypes();
			DataSet written = new DataSet();
			written.setFloat("temperature", 25.125);
			((FloatValue)written.getValue("temperature")).setQuantity("Temperature");
			string path = Path.GetTempFileName();
			try
			{
				HeadedValue.WriteBinaryHeadedValue(path, new HeadedValue(written), "Test", false);
				DataSet read = HeadedValue.readHeadedValue(path, "Test").HeadedValue.Value;
				Assert.AreEqual("Temperature", ((FloatValue)read.getValue("temperature")).Quantity);
			}
			finally
			{
				File.Delete(path);
			}
		}

		// A "~$" file left by an earlier save that was cut short must not replace the new data.
		[Test]
		public void SaveWritesNewDataOverAStaleTemporaryFile()
		{
			PrimitiveTypes.registerTypes();
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			try
			{
				string path = Path.Combine(dir, "run.dat");
				DataSet old = new DataSet();
				old.setInteger("channel", 1);
				HeadedValue.WriteHeadedValue(path, new HeadedValue(old), "Test", false, false);
				// The copy named "~$run.dat" stands for the leftover file and holds channel 1. The
				// second save must still leave channel 2 in run.dat.
				File.Copy(path, Path.Combine(dir, "~$run.dat"));
				DataSet written = new DataSet();
				written.setInteger("channel", 2);
				HeadedValue.WriteHeadedValue(path, new HeadedValue(written), "Test", false, false);
				Assert.AreEqual(2, HeadedValue.readHeadedValue(path, "Test").HeadedValue.Value.getRawInteger("channel"));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		/// <summary>Gives at most 1000 bytes a read.</summary>
		class PieceStream : MemoryStream
		{
			public PieceStream(byte[] bytes) : base(bytes) { }

			/// <summary>
			/// Capping count at 1000 forces short reads, which Stream allows and which any caller
			/// must loop over.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				return base.Read(buffer, offset, System.Math.Min(count, 1000));
			}
		}

		[Test]
		public void PathKeysSplitAtDotsAndBracketsButNotInsideQuotes()
		{
			// In "p"x"q.r".s the dot inside the quotes does not end a key, so the first key ends
			// at index 9, the dot before s.
			Assert.AreEqual(9, ValuePathDiver.ExtractFirstKey("\"p\"x\"q.r\".s", 0));
			// A trailing bracketed key is returned with its brackets.
			Assert.AreEqual("[x]", ValuePathDiver.GetLastKey("a.b[x]"));
		}
	}
}
