/*
 * Round-trips data through a SectoredFileSystem on disk. It creates two files in the root
 * directory, writes interleaved Int32 sequences to both with periodic commits, and closes the
 * stream. It then reopens the file system, reads both files back, and prints any value that
 * differs from what was written.
 */
using GaltaVan.LabAssistant.Util.HugeHistory;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
	public class SectorTest {
		public static void Test() {
			int itemCount = 559240;
			// Commits fire at every nonzero multiple of 61440, from i = 61440 up to 552960. That
			// gives nine interim commits before the final one.
			int commitSkip = 61440;

			System.IO.FileStream fs = new System.IO.FileStream(@"c:\Temp\SectorTest\fileSystem.sec", System.IO.FileMode.Create);
			StreamSectorInterface rawWriter = new StreamSectorInterface(fs);
			
			// The file system is created here with both flags true and reopened below with both
			// false.
			SectoredFileSystem sectoredFileSystem = new SectoredFileSystem(rawWriter, true, true);
			SectoredFileSystem.ActiveDirectory rootDirectory = sectoredFileSystem.RootDirectory;
			SectoredFileSystem.HEntry hEntry1 = rootDirectory.CreateFile("Häpp");
			SectoredFileSystem.HEntry hEntry2 = rootDirectory.CreateFile("Hupp");

			SectoredFileSystem.ActiveDataBlock dataBlock1 = rootDirectory.OpenFile(hEntry1);
			SectoredFileSystem.ActiveDataBlock dataBlock2 = rootDirectory.OpenFile(hEntry2);

			ActiveBlockBinaryOutput abo1 = new ActiveBlockBinaryOutput(dataBlock1);
			ActiveBlockBinaryOutput abo2 = new ActiveBlockBinaryOutput(dataBlock2);

			for (int i = 0; i < itemCount; i++) {
				abo1.WriteInt32(i);
				abo2.WriteInt32(i+1);
				if (i != 0 && i % commitSkip == 0) {
					sectoredFileSystem.Commit();
				}
			}
			sectoredFileSystem.Commit();
			fs.Close();

			System.IO.FileStream fs2 = new System.IO.FileStream(@"c:\Temp\SectorTest\fileSystem.sec", System.IO.FileMode.Open);
			StreamSectorInterface rawReader = new StreamSectorInterface(fs2);

			SectoredFileSystem sectoredFileSystem2 = new SectoredFileSystem(rawReader, false, false);

			SectoredFileSystem.ActiveDirectory rootDirectory2 = sectoredFileSystem2.RootDirectory;
			SectoredFileSystem.HEntry hEntryX1 = rootDirectory2.FindFile("Häpp");
			SectoredFileSystem.HEntry hEntryX2 = rootDirectory2.FindFile("Hupp");

			SectoredFileSystem.ActiveDataBlock dataBlockX1 = rootDirectory2.OpenFile(hEntryX1);
			SectoredFileSystem.ActiveDataBlock dataBlockX2 = rootDirectory2.OpenFile(hEntryX2);
			// The blocks opened for reading are positioned at 0 first. Each ReadInt32 consumes
			// four bytes, matching one written value.
			dataBlockX1.Seek(0);
			dataBlockX2.Seek(0);

			ActiveBlockBinaryInput abi1 = new ActiveBlockBinaryInput(dataBlockX1);
			ActiveBlockBinaryInput abi2 = new ActiveBlockBinaryInput(dataBlockX2);

			for(int i=0; i<itemCount; i++) {
				int i1 = abi1.ReadInt32();
				if(i1 != i) {
					System.Console.WriteLine("Huh? (at" + i + "->" + i1 + ")");
				}
				int i2 = abi2.ReadInt32();
				if(i2 != i+1) {
					System.Console.WriteLine("Huh2? (at" + i + "->" + i2 + ")");
				}
			}
			System.Console.WriteLine("Done");
		}
	}
}
