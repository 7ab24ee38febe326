using System;
using System.IO;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Reads an instrument's boot.ini: the "default" entry of its [boot loader] section names the
	/// system that starts, as an ARC path such as multi(0)disk(0)rdisk(0)partition(2)\WINDOWS.
	/// </summary>
	internal class BootIniParser
	{
		private BootIniParser()
		{
		}

		/// <summary>
		/// Returns the partition number of the default system (1 the primary image, 2 the updater
		/// image). A file without a default entry naming a partition throws a FormatException.
		/// </summary>
		internal static int ParseBootPartition(string fileName)
		{
			bool bootLoader = false;

			foreach (string rawLine in File.ReadAllLines(fileName))
			{
				string line = rawLine.Trim();

				if (line.StartsWith("["))
					bootLoader = line.Equals("[boot loader]", StringComparison.OrdinalIgnoreCase);
				else if (bootLoader && line.StartsWith("default", StringComparison.OrdinalIgnoreCase))
				{
					int pos = line.IndexOf("partition(", StringComparison.OrdinalIgnoreCase);
					int end = pos < 0 ? -1 : line.IndexOf(')', pos);

					if (end > 0)
						return Int32.Parse(line.Substring(pos + 10, end - pos - 10));
				}
			}

			throw new FormatException("No default boot partition in " + fileName);
		}
	}
}
