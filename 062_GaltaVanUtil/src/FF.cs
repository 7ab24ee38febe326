using System;
using System.IO;

namespace GaltaVan.Util
{
	/// <summary>Short file and folder helpers. Both '\' and '/' count as separators; "dir" is a folder path.</summary>
	public static class FF
	{
		/// <summary>The calibration settings file, "calibration.ini" in the program's folder.</summary>
		public static string GetCalibrationIniPath()
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration.ini");
		}

		public static bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public static void FileDelete(string path)
		{
			if (File.Exists(path))
				File.Delete(path);
		}

		public static long GetFileSize(string path)
		{
			return new FileInfo(path).Length;
		}

		public static bool DirExists(string path)
		{
			return Directory.Exists(path);
		}

		/// <summary>Creates the folder and the folders above it that are missing; whether the folder
		/// is there now.</summary>
		public static bool DirCreate(string path)
		{
			try
			{
				if (path.Length > 0)
					Directory.CreateDirectory(path);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return Directory.Exists(path);
		}

		/// <summary>The name after the last separator.</summary>
		public static string GetFileName(string path)
		{
			return path.Substring(LastSep(path) + 1);
		}

		/// <summary>The folder part, without the last separator; empty when there is none.</summary>
		public static string GetFilePath(string path)
		{
			int sep = LastSep(path);
			return sep < 0 ? "" : path.Substring(0, sep);
		}

		/// <summary>The path with a separator at its end.</summary>
		public static string AddSep(string path)
		{
			return EndSep(path) ? path : path + Path.DirectorySeparatorChar;
		}

		/// <summary>The path without separators at its end.</summary>
		public static string RemoveSep(string path)
		{
			return path.TrimEnd('\\', '/');
		}

		public static bool EndSep(string path)
		{
			return path.Length > 0 && (path[path.Length - 1] == '\\' || path[path.Length - 1] == '/');
		}

		private static int LastSep(string path)
		{
			return path.LastIndexOfAny(new[] { '\\', '/' });
		}
	}
}
