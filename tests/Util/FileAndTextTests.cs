/*
 * Checks three helpers. StringUtilities matches and trims dot-separated names. IniFile reads
 * sections, keys and durations from a stream. FileUtilities builds paths and file names inside a
 * fresh temporary folder, which finally deletes.
 */
using System.IO;
using System.Text;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class FileAndTextTests
	{
		/// <summary>
		/// Gives findLongestMatch its candidate names through IStringArray.
		/// </summary>
		private class Names : IStringArray
		{
			private readonly string[] names;
			public Names(params string[] names) { this.names = names; }
			public int Count { get { return names.Length; } }
			public string stringAt(int index) { return names[index]; }
		}

		[Test]
		public void DotPathsMatchWholeParts()
		{
			Assert.IsTrue(StringUtilities.DotStrMatch("calorimeter.tam3", "calorimeter.tam3.a"));
			// calorimeter.tam is a text prefix of calorimeter.tam3, but not a whole dot part, so
			// it does not match.
			Assert.IsFalse(StringUtilities.DotStrMatch("calorimeter.tam", "calorimeter.tam3"));
			// a.bc is no dot-part match of a.b.c, so the longest match is a.b at index 1.
			Assert.AreEqual(1, StringUtilities.findLongestMatch("a.b.c", new Names("a", "a.b", "a.bc")));
			Assert.AreEqual("a.b", StringUtilities.GetCommonDotStrStart(new[] { "a.b.c", "a.b.d" }, true));
			// With false, two identical names a.b share only the start a.
			Assert.AreEqual("a", StringUtilities.GetCommonDotStrStart(new[] { "a.b", "a.b" }, false));
			string[] names = { "x.y.first", "x.y.second" };
			// Works in place: the shared x.y. start is cut from each element.
			StringUtilities.removeCommonDotStrStart(names);
			Assert.AreEqual(new[] { "first", "second" }, names);
		}

		[Test]
		public void IniFileReadsSectionsAndTimes()
		{
			// Section and key names differ in case from the lookups below; the values mix a clock
			// form, a seconds suffix and a minutes suffix.
			string text = "; settings\n[Wait]\nstart_wait = 1:30:00\nend_wait=90 s\nlong=2 min\n[Channels]\n1=10,20\n2=30,40\n";
			IniFile ini = new IniFile(new MemoryStream(Encoding.ASCII.GetBytes(text)));
			// 1:30:00 read as hours, minutes and seconds is 5400 seconds.
			Assert.AreEqual(5400.0, ini.ReadDoubleAndConvert("wait", "START_WAIT", IniFile.TimeUnits.HMS));
			Assert.AreEqual(90.0, ini.ReadDoubleAndConvert("Wait", "end_wait", IniFile.TimeUnits.Seconds));
			// The min suffix converts 2 to 120 seconds.
			Assert.AreEqual(120.0, ini.ReadDoubleAndConvert("Wait", "long", IniFile.TimeUnits.s));
			Assert.IsNull(ini.ReadDoubleAndConvert("Wait", "missing", IniFile.TimeUnits.s));
			Assert.AreEqual(2, ini.KeyCount("channels"));
			string key = null, value = null;
			Assert.IsTrue(ini.GetFirstKeyValuePair("Channels", ref key, ref value));
			// The first pair was 1=10,20; the next one is the second pair.
			Assert.IsTrue(ini.GetNextKeyValuePair(ref key, ref value));
			Assert.AreEqual("2=30,40", key + "=" + value);
			// There is no third pair, so the iteration reports false.
			Assert.IsFalse(ini.GetNextKeyValuePair(ref key, ref value));
		}

		[Test]
		public void UniqueFilePathCountsUp()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			// Creates the folder and returns its path unchanged.
			Assert.AreEqual(folder, FileUtilities.ValidateFolderPath(folder, true));
			try
			{
				string first = FileUtilities.CreateUniqueFilePath(folder, "audit", ".laud");
				File.WriteAllText(first, "");
				string second = FileUtilities.CreateUniqueFilePath(folder, "audit", ".laud");
				// audit.laud exists now, so the next free name takes the counter (2).
				Assert.AreEqual("audit (2).laud", FileUtilities.getFileNameFromFilePath(second, false));
				Assert.AreEqual("audit (2)", FileUtilities.getFileNameFromFilePath(second, true));
				Assert.AreEqual("a-b-c", FileUtilities.MakeValidFileName("a/b:c", '-'));
				Assert.AreEqual(Path.Combine("sub", "x.txt"), FileUtilities.stripPathFromFilePath(Path.Combine(folder, "sub", "x.txt"), folder));
				// The temporary root is not inside the folder, so there is no relative path and
				// null comes back.
				Assert.IsNull(FileUtilities.stripPathFromFilePath(Path.GetTempPath(), folder));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
