using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>Path and file helpers. Both '\' and '/' count as separators.</summary>
	public static class FileUtilities
	{
		private static readonly char[] Separators = { '\\', '/' };

		/// <summary>Whether window titles and lists show file names with their extension.</summary>
		public static bool ShowExtensions = true;

		/// <summary>
		/// The folder joined with a name, with one separator between: '\' where the folder is a
		/// Windows path (one with a '\', such as an instrument's), else this system's separator.
		/// </summary>
		public static string appendToPath(string folder, string name)
		{
			if (string.IsNullOrEmpty(folder))
				return name;
			char separator = folder.IndexOf('\\') >= 0 ? '\\' : Path.DirectorySeparatorChar;
			return folder.TrimEnd(Separators) + separator + name.TrimStart(Separators);
		}

		/// <summary>The name after the last separator, its extension left out if <paramref name="stripExtension"/>.</summary>
		public static string getFileNameFromFilePath(string path, bool stripExtension)
		{
			string name = path.Substring(path.LastIndexOfAny(Separators) + 1);
			return stripExtension ? FileUtilities.stripExtension(name) : name;
		}

		/// <summary>The folder part without the last separator; empty when there is none.</summary>
		public static string getFolderPathFromFilePath(string path)
		{
			int sep = path.LastIndexOfAny(Separators);
			return sep < 0 ? "" : path.Substring(0, sep);
		}

		/// <summary>The path without the extension of its file name.</summary>
		public static string stripExtension(string path)
		{
			int dot = path.LastIndexOf('.');
			return dot > path.LastIndexOfAny(Separators) ? path.Substring(0, dot) : path;
		}

		/// <summary>The part of <paramref name="path"/> below <paramref name="folder"/>, or null when the path is not inside it.</summary>
		public static string stripPathFromFilePath(string path, string folder)
		{
			string full = Normalize(path), root = Normalize(folder);
			if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
				return "";
			if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				return null;
			return full.Substring(root.Length + 1);
		}

		private static string Normalize(string path)
		{
			return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
		}

		/// <summary>The full path of the folder, created if <paramref name="create"/> and missing; null when it can't be had.</summary>
		public static string ValidateFolderPath(string path, bool create)
		{
			return ValidateFolderPath(path, create, false);
		}

		/// <summary>As <see cref="ValidateFolderPath(string, bool)"/>; with <paramref name="throwOnError"/> a failure throws instead of giving null.</summary>
		public static string ValidateFolderPath(string path, bool create, bool throwOnError)
		{
			try
			{
				string full = Path.GetFullPath(path);
				if (!Directory.Exists(full))
				{
					if (!create)
						throw new DirectoryNotFoundException("Folder not found: " + full);
					Directory.CreateDirectory(full);
				}
				return full;
			}
			catch (Exception e)
			{
				if (throwOnError || e is ThreadAbortException)
					throw;
				return null;
			}
		}

		/// <summary>The full path of the file, its folder created if <paramref name="createFolder"/>; an invalid path throws.</summary>
		public static string ValidateFilePath(string path, bool createFolder)
		{
			string full = Path.GetFullPath(path);
			if (!IsValidFileName(Path.GetFileName(full)))
				throw new ArgumentException("Invalid file name: " + path);
			string folder = Path.GetDirectoryName(full);
			if (createFolder && folder != null && !Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			return full;
		}

		public static bool IsValidFileName(string name)
		{
			return !string.IsNullOrEmpty(name) && name.Trim().Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
				&& name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0;
		}

		/// <summary>The name with each character a file name can't hold replaced by <paramref name="replacement"/>.</summary>
		public static string MakeValidFileName(string name, char replacement)
		{
			StringBuilder sb = new StringBuilder(name);
			for (int i = 0; i < sb.Length; i++)
				if (!IsValidFileName(sb[i].ToString()))
					sb[i] = replacement;
			return sb.ToString();
		}

		/// <summary>The path itself when no file is there, else the path with " (2)", " (3)", ... before its extension.</summary>
		public static string CreateUniqueFilePath(string path)
		{
			if (!File.Exists(path) && !Directory.Exists(path))
				return path;
			string stem = stripExtension(path), extension = path.Substring(stem.Length);
			for (int i = 2; ; i++)
			{
				string candidate = stem + " (" + i + ")" + extension;
				if (!File.Exists(candidate) && !Directory.Exists(candidate))
					return candidate;
			}
		}

		public static string CreateUniqueFilePath(string folder, string baseName, string extension)
		{
			return CreateUniqueFilePath(appendToPath(folder, baseName + extension));
		}

		/// <summary>The name (without folder) of a file that is not yet in the folder.</summary>
		public static string CreateUniqueFileName(string folder, string baseName, string extension)
		{
			return getFileNameFromFilePath(CreateUniqueFilePath(folder, baseName, extension), false);
		}

		/// <summary>A new, empty file in the folder with a name no other file there has; its path.</summary>
		public static string getTempFileName(string folder)
		{
			while (true)
			{
				string path = appendToPath(folder, Guid.NewGuid().ToString("N") + ".tmp");
				try
				{
					using (new FileStream(path, FileMode.CreateNew))
						return path;
				}
				catch (IOException)
				{
					if (File.Exists(path))
						continue;
					throw;
				}
			}
		}

		/// <summary>Deletes the file; there is no recycle bin here, so it is gone.</summary>
		public static void recycledFileDelete(string path)
		{
			File.Delete(path);
		}

		/// <summary>Writes what the stream buffers through to the disk.</summary>
		public static void FlushFileStream(FileStream stream)
		{
			stream.Flush(true);
		}

		/// <summary>Waits until a file in one of the folders is created, changed, renamed or deleted.</summary>
		public static void waitForFileChange(string[] folders, bool includeSubfolders, bool includeCreation)
		{
			using (ManualResetEvent changed = new ManualResetEvent(false))
			{
				List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
				try
				{
					foreach (string folder in folders)
					{
						if (!Directory.Exists(folder))
							continue;
						FileSystemWatcher watcher = new FileSystemWatcher(folder);
						watcher.IncludeSubdirectories = includeSubfolders;
						FileSystemEventHandler handler = delegate { changed.Set(); };
						watcher.Changed += handler;
						watcher.Deleted += handler;
						if (includeCreation)
							watcher.Created += handler;
						watcher.Renamed += delegate { changed.Set(); };
						watcher.EnableRaisingEvents = true;
						watchers.Add(watcher);
					}
					changed.WaitOne();
				}
				finally
				{
					foreach (FileSystemWatcher watcher in watchers)
						watcher.Dispose();
				}
			}
		}
	}
}
