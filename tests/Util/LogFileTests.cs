/*
 * Checks LogFile: messages above its level are left out, each line ends with file, method and
 * message, and a new LogFile either appends to the file or empties it first. Each test gets its
 * own temporary folder.
 */
using System.IO;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class LogFileTests
	{
		private string path;

		[SetUp]
		public void SetUp()
		{
			// The folder is not created here; TearDown deletes it, with the log, after each test.
			path = Path.Combine(Path.GetTempPath(), "logfiletests-" + Path.GetRandomFileName(), "updater.log");
		}

		[TearDown]
		public void TearDown()
		{
			Directory.Delete(Path.GetDirectoryName(path), true);
		}

		[Test]
		public void MessagesAboveTheLevelAreLeftOut()
		{
			LogFile log = new LogFile(path, false, LogFile.LogLevel.Info);
			log.LogError("SystemUpdater.cs", "Connect", "refused");
			log.LogInfo("SystemUpdater.cs", "Connect", "connected");
			log.LogDebug("SystemUpdater.cs", "ParseMultiString", "parsed");

			string[] lines = File.ReadAllLines(path);
			// Debug is above the Info level, so only the error and the info line are written.
			Assert.AreEqual(2, lines.Length);
			StringAssert.EndsWith("SystemUpdater.cs Connect: refused", lines[0]);
			StringAssert.EndsWith("SystemUpdater.cs Connect: connected", lines[1]);
		}

		[Test]
		public void ClobberEmptiesTheOldLogWhileAppendingKeepsIt()
		{
			new LogFile(path, false, LogFile.LogLevel.Info).LogInfo("a.cs", "A", "first");
			new LogFile(path, false, LogFile.LogLevel.Info).LogInfo("a.cs", "A", "second");
			// Without clobber, the second LogFile appends to the first one's line.
			Assert.AreEqual(2, File.ReadAllLines(path).Length);

			// Clobber empties the file before writing, so only third remains.
			new LogFile(path, true, LogFile.LogLevel.Info).LogInfo("a.cs", "A", "third");
			string[] lines = File.ReadAllLines(path);
			Assert.AreEqual(1, lines.Length);
			StringAssert.EndsWith("third", lines[0]);
		}
	}
}
