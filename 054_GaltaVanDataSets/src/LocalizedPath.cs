using System;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Helper class containing a path and a localized name (which may be null) for the
	/// path.
	/// </summary>
	[Serializable]
	public class LocalizedPath
	{
		public LocalizedPath(string path, string name)
		{
			this.path = path;
			this.name = name;
		}
		public string Path
		{
			get
			{
				return path;
			}
		}
		public string Name
		{
			get
			{
				return name;
			}
		}
		
		public override System.String ToString()
		{
			// Only the localized name is displayed; with no name the result is empty, never the
			// path.
			if (name == null)
				return "";
			
			return name;
		}
		
		private string path;
		private string name;
	}
}
