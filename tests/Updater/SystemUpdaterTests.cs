/*
 * Runs the system updater against a watchdog server on the loopback address, whose instrument
 * drive paths map into a fresh temporary folder for each test. Setup starts the server on its
 * fixed port, and teardown stops it and deletes the folder. Update starts an update and blocks
 * until it completes or reports an error, while CheckVersions makes a short connection to compare
 * versions. The tests install the package, force an older one and write a Windows image set. They
 * also break the file list, cut a download short with a raw socket listener, download missing and
 * thermostat files, and list a remote folder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.WatchDog.Updater;
using NUnit.Framework;
using WatchDog;

namespace GaltaVan.Tests.Updater
{
	/// <summary>
	/// The system updater against the watchdog stand-in (stubs/WatchDog), whose folder holds the
	/// instrument's drives; the update package is the one SystemUpdater.csproj ships (Embedded/).
	/// </summary>
	public class SystemUpdaterTests
	{
		/// <summary>
		/// Root folder under the temp path into which the server maps instrument paths.
		/// </summary>
		string instrument;
		WatchDogServer watchDog;

		static string Package
		{
			// The package folder sits beside the updater assembly. The names in its file list are
			// found relative to the assembly's own folder.
			get { return Path.Combine(Path.GetDirectoryName(typeof(SystemUpdater).Assembly.Location), "Embedded"); }
		}

		string InstrumentFile(string path)
		{
			// Translates an instrument path such as C:\boot.ini into its place under instrument.
			return watchDog.MapPath(path);
		}

		[SetUp]
		public void StartWatchDog()
		{
			instrument = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			watchDog = new WatchDogServer(instrument);
			// The updater's port is fixed: wait while another run holds it.
			for (int attempt = 0; ; attempt++)
			{
				// Each failed Start waits one second, for up to 120 retries (about two minutes),
				// before the socket error is rethrown.
				try
				{
					watchDog.Start();
					return;
				}
				catch (System.Net.Sockets.SocketException)
				{
					if (attempt == 120)
						throw;
					Thread.Sleep(1000);
				}
			}
		}

		[TearDown]
		public void StopWatchDog()
		{
			watchDog.Stop();
			// The recursive delete removes everything the test or the update wrote.
			Directory.Delete(instrument, true);
		}

		/// <summary>
		/// Runs an update as the updater window does and returns its last status line; an error it
		/// reports is returned in error.
		/// </summary>
		static string Update(bool force, out SystemUpdaterErrorEventArgs error)
		{
			return Update(force, null, out error);
		}

		static string Update(bool force, string imageSet, out SystemUpdaterErrorEventArgs error)
		{
			SystemUpdater updater = new SystemUpdater("127.0.0.1");
			// With ThrowActionException off, a failed action arrives as ErrorOccured rather than
			// as an exception.
			updater.ThrowActionException = false;
			string status = null;
			SystemUpdaterErrorEventArgs reported = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// Only the last of the status strings is kept, so the result is the last status line
			// reported.
			updater.StatusChanged += (source, e) => status = e.GetStatusStrings()[e.GetStatusStrings().Length - 1];
			updater.UpdateCompleted += (source, e) => done.Set();
			// An error also sets done, so the wait ends on failure as well as on completion, with
			// reported holding the error's arguments.
			updater.ErrorOccured += (source, e) => { reported = e; done.Set(); };

			if (imageSet == null)
				updater.BeginUpdate(force);
			else
				updater.BeginUpdateWindowsEmbedded(imageSet);

			// The update runs on another thread, and the one-minute wait turns a stall into a test
			// failure.
			Assert.IsTrue(done.WaitOne(60000), "the update did not end");
			error = reported;
			return status;
		}

		static EmbeddedVersionChanges CheckVersions()
		{
			SystemUpdater updater = new SystemUpdater("127.0.0.1");
			updater.Connect();
			try
			{
				// The finally disconnects even when the check throws.
				return updater.CheckVersions();
			}
			finally
			{
				updater.Disconnect();
			}
		}

		[Test]
		public void PackageIsInstalledAndTheVersionsBecomeTheSame()
		{
			// Before any install, the program's version change reads EmbeddedOlder.
			Assert.AreEqual(VersionChange.EmbeddedOlder, CheckVersions().GetVersionChange(EmbeddedProgram.LabAssistant));

			SystemUpdaterErrorEventArgs error;
			Assert.AreEqual("System updated.", Update(false, out error));

			Assert.IsNull(error);
			// Each listed name, taken relative to the folder above Package, must arrive byte for
			// byte under the program folder.
			foreach (string name in File.ReadAllLines(Path.Combine(Package, "EmbeddedFiles.txt")))
				FileAssert.AreEqual(Path.Combine(Path.GetDirectoryName(Package), name),
					InstrumentFile(@"C:\Program files\GaltaVan\LabAssistant\" + name));
			FileAssert.AreEqual(Path.Combine(Package, "WatchDog.exe"), InstrumentFile(@"C:\Program files\GaltaVan\Watchdog\WatchDog.exe"));
			EmbeddedVersionChanges changes = CheckVersions();
			// After the install neither side is older or newer.
			Assert.IsFalse(changes.AnyOlder || changes.AnyNewer);
		}

		[Test]
		public void OlderPackageIsInstalledOverNewerOnlyWhenForced()
		{
			string versions = InstrumentFile(@"C:\Program files\GaltaVan\Watchdog\Versions.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(versions));
			// A versions file giving the program version 2.0 makes the check report EmbeddedNewer.
			File.WriteAllText(versions, "WatchDog:1.0.0.0\r\nLabAssistant:2.0\r\n.NET Framework:4.0.30319\r\n");
			Assert.AreEqual(VersionChange.EmbeddedNewer, CheckVersions().GetVersionChange(EmbeddedProgram.LabAssistant));

			SystemUpdaterErrorEventArgs error;
			// Without force the update stops early and copies nothing, so the program folder is
			// never created.
			Assert.AreEqual("System already updated", Update(false, out error));
			Assert.IsFalse(Directory.Exists(InstrumentFile(@"C:\Program files\GaltaVan\LabAssistant")));

			// Forcing installs the package over it, after which the versions compare the same.
			Assert.AreEqual("System updated.", Update(true, out error));
			Assert.IsTrue(File.Exists(InstrumentFile(@"C:\Program files\GaltaVan\LabAssistant\GaltaVan.dll")));
			Assert.AreEqual(VersionChange.Same, CheckVersions().GetVersionChange(EmbeddedProgram.LabAssistant));
		}

		[Test]
		public void WindowsImageSetGoesToBothPartitionsAndTheSystemStartsFromThePrimaryOne()
		{
			string imageSet = Path.Combine(instrument, "images");
			foreach (string drive in new string[] { "C", "D" })
			{
				// Each partition image holds a boot.ini pointing at its own partition, 1 for C and
				// 2 for D. Its files contain the drive letter, so the checks can tell which image
				// landed where.
				string image = Path.Combine(imageSet, drive);
				Directory.CreateDirectory(Path.Combine(image, "Windows"));
				Directory.CreateDirectory(Path.Combine(image, "Program files/GaltaVan/Watchdog"));
				File.WriteAllText(Path.Combine(image, "boot.ini"), "[boot loader]\r\ntimeout=0\r\ndefault=multi(0)disk(0)rdisk(0)partition(" +
					(drive == "C" ? 1 : 2) + ")\\WINDOWS\r\n[operating systems]\r\n");
				File.WriteAllText(Path.Combine(image, "Windows/explorer.exe"), drive);
				File.WriteAllText(Path.Combine(image, "Program files/GaltaVan/Watchdog/Watchdog.exe"), drive);
			}
			// The instrument starts out with the C image's boot.ini.
			File.Copy(Path.Combine(imageSet, "C/boot.ini"), InstrumentFile(@"C:\boot.ini"));

			SystemUpdaterErrorEventArgs error;
			Assert.AreEqual("Windows Embedded updated", Update(false, imageSet, out error));

			// D's image goes to D and C's to C, boot.ini keeps naming the primary partition, and
			// the program package is installed as well.
			Assert.AreEqual("D", File.ReadAllText(InstrumentFile(@"D:\Windows\explorer.exe")));
			Assert.AreEqual("C", File.ReadAllText(InstrumentFile(@"C:\Windows\explorer.exe")));
			FileAssert.AreEqual(Path.Combine(imageSet, "C/boot.ini"), InstrumentFile(@"C:\boot.ini"));
			Assert.IsTrue(File.Exists(InstrumentFile(@"C:\Program files\GaltaVan\LabAssistant\GaltaVan.dll")));
		}

		[Test]
		public void MissingPackageFileIsReportedWithItsCopyAndTheVersionsStayUnset()
		{
			string list = Path.Combine(Package, "EmbeddedFiles.txt");
			// The list is shared with the other tests, so its text is saved here and restored in
			// finally.
			string saved = File.ReadAllText(list);
			File.AppendAllText(list, "Missing.dll\r\n");
			try
			{
				SystemUpdaterErrorEventArgs error;
				Update(false, out error);

				// The error names the copy under way when the listed file could not be read.
				Assert.AreEqual(@"Copying file C:\Program files\GaltaVan\LabAssistant\Missing.dll...", error.Action);
				Assert.IsInstanceOf<FileNotFoundException>(error.Exception);
				// The failed update leaves the versions unset, so the program still reports
				// EmbeddedOlder.
				Assert.AreEqual(VersionChange.EmbeddedOlder, CheckVersions().GetVersionChange(EmbeddedProgram.LabAssistant));
			}
			finally
			{
				File.WriteAllText(list, saved);
			}
		}

		[Test]
		public void AfterAFailedUpdateAnotherThreadCanUseTheUpdater()
		{
			string list = Path.Combine(Package, "EmbeddedFiles.txt");
			string saved = File.ReadAllText(list);
			File.AppendAllText(list, "Missing.dll\r\n");
			try
			{
				SystemUpdater updater = new SystemUpdater("127.0.0.1");
				updater.ThrowActionException = false;
				ManualResetEvent failed = new ManualResetEvent(false);
				updater.ErrorOccured += (source, e) => failed.Set();
				// The update runs and fails off this thread.
				updater.BeginUpdate(false);
				Assert.IsTrue(failed.WaitOne(60000), "the update did not fail");

				// Connect from this thread must still succeed after that failure.
				updater.Connect();
				Assert.IsTrue(updater.Connected);
				updater.Disconnect();
			}
			finally
			{
				File.WriteAllText(list, saved);
			}
		}

		[Test]
		public void DownloadCutShortByTheInstrumentFailsInsteadOfHanging()
		{
			// An instrument that sends 10 of the 100 bytes it announced and then closes.
			watchDog.Stop();
			TcpListener instrumentPort = new TcpListener(IPAddress.Loopback, WatchDogServer.Port);
			instrumentPort.Start();
			try
			{
				// A background thread, so it cannot keep the process alive if the test fails.
				new Thread(() =>
				{
					using (TcpClient client = instrumentPort.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						// The request, command 4 and the 10-character path, is read whole before
						// closing, so that the close does not reset the connection.
						byte[] request = new byte[24];
						for (int got = 0; got < request.Length; )
							got += stream.Read(request, got, request.Length - got);
						BinaryWriter writer = new BinaryWriter(stream);
						// After a one-byte reply, the listener announces 100 bytes and sends only
						// 10 before the using block closes the connection.
						writer.Write((byte)1);
						writer.Write(100);
						writer.Write(new byte[10]);
						writer.Flush();
					}
				}) { IsBackground = true }.Start();
				SystemUpdater updater = new SystemUpdater("127.0.0.1");
				updater.Connect();
				Exception error = null;
				// The download runs on its own thread, so a hang shows up as the join timing out
				// instead of blocking the test.
				Thread download = new Thread(() =>
				{
					try { updater.DownloadFile(Path.Combine(instrument, "local.txt"), @"C:\big.bin"); }
					catch (Exception e) { error = e; }
				}) { IsBackground = true };
				download.Start();

				Assert.IsTrue(download.Join(10000), "the download hangs");
				// The short stream surfaces as an EndOfStreamException inside the exception the
				// download throws.
				Assert.IsInstanceOf<EndOfStreamException>(error.InnerException);
			}
			finally
			{
				// Stops the listener even when an assertion fails, freeing the port again.
				instrumentPort.Stop();
			}
		}

		[Test]
		public void MissingInstrumentFileFailsItsDownloadAndTheConnectionGoesOn()
		{
			SystemUpdater updater = new SystemUpdater("127.0.0.1");
			updater.Connect();
			try
			{
				string local = Path.Combine(instrument, "local.txt");
				SystemUpdater.ActionException e = Assert.Throws<SystemUpdater.ActionException>(
					() => updater.DownloadFile(local, @"C:\missing.txt"));

				// The inner Win32Exception carries native error code 2.
				Assert.AreEqual(2, ((Win32Exception)e.InnerException).NativeErrorCode);
				// The failed download leaves no local file behind.
				Assert.IsFalse(File.Exists(local));
				// A log level round trip shows the same connection still works after the failed
				// download.
				updater.SetLogLevel(3);
				Assert.AreEqual(3, updater.GetLogLevel());
			}
			finally
			{
				updater.Disconnect();
			}
		}

		[Test]
		public void ThermostatFilesAreDownloadedZippedWithTheDeviceFileInAscii()
		{
			// Registers the types before the data set is written as a headed value.
			PrimitiveTypes.registerTypes();
			string devices = @"C:\Documents and Settings\All Users\Application Data\GaltaVan\LabAssistant\Router\Devices\";
			Directory.CreateDirectory(InstrumentFile(devices));
			DataSet device = new DataSet();
			device.setString("publicData.idDevice", "1");
			// The device file is written with a header string, and the zipped copy is checked for
			// that string at its start.
			HeadedValue.WriteBinaryHeadedValue(InstrumentFile(devices + "Thermostat 1[123].dat"), new HeadedValue(device), "Lab Assistant Server Device", false);
			File.WriteAllBytes(InstrumentFile(devices + "Thermostat 1[123]CalDataEstimator.bin"), new byte[] { 1, 2, 3 });
			// The calorimeter file shares the folder but must be left out of the zip.
			File.WriteAllText(InstrumentFile(devices + "Calorimeter 2.dat"), "");
			string zip = Path.Combine(instrument, "thermostat.zip");

			SystemUpdater updater = new SystemUpdater("127.0.0.1");
			updater.Connect();
			updater.DownloadThermostatCalibrationFiles(zip, true);
			updater.Disconnect();

			using (ZipArchive archive = new ZipArchive(File.OpenRead(zip)))
			{
				// Only the two thermostat files are zipped, under their own names, and the
				// estimator file keeps its 3 bytes.
				Assert.AreEqual(2, archive.Entries.Count);
				Assert.AreEqual(3, archive.GetEntry("Thermostat 1[123]CalDataEstimator.bin").Length);
				using (StreamReader reader = new StreamReader(archive.GetEntry("Thermostat 1[123].dat").Open()))
					StringAssert.StartsWith("Lab Assistant Server Device", reader.ReadToEnd());
			}
		}

		[Test]
		public void RemoteBrowserListsTheInstrumentsFolderFoldersFirst()
		{
			Directory.CreateDirectory(InstrumentFile(@"C:\Program files\GaltaVan\Watchdog"));
			// A folder and a file under the same parent; the folder must be listed first.
			File.WriteAllText(InstrumentFile(@"C:\Program files\GaltaVan\Readme.txt"), "");

			using (RemoteBrowserForm browser = new RemoteBrowserForm("127.0.0.1", @"C:\Program files\GaltaVan\Readme.txt"))
			{
				GridControl grid = null;
				// The grid is looked for among the form's direct controls; if there are several,
				// the last one is taken.
				foreach (Control control in browser.Controls)
					grid = control as GridControl ?? grid;
				string names = "";
				// Entry names are read through TypeDescriptor, since the entry type is not known
				// here.
				foreach (object entry in (IList)grid.DataSource)
					names += TypeDescriptor.GetProperties(entry)["Name"].GetValue(entry) + ";";

				Assert.AreEqual("Watchdog;Readme.txt;", names);
				// The browser opens with the path it was given as the selected file.
				Assert.AreEqual(@"C:\Program files\GaltaVan\Readme.txt", browser.PathSelectedFile);
			}
		}
	}
}
