using System;
using System.Collections;
using System.IO;


namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// A file filter with its description, its patterns and the extensions named by them.
	/// </summary>
	internal class FileFilter
	{
		internal string description;
		internal string[] filters;
		internal string[] extensions;

		internal FileFilter( string description, string[] filters)
		{
			this.description = description;
			this.filters = filters;

			ArrayList extensionList = new ArrayList();
			for( int i = 0; i < filters.Length; i++)
			{
				// Path.GetExtension keeps the leading dot, so "*.txt" yields ".txt"; a pattern
				// with no extension yields an empty string, which is kept.
				string extension = Path.GetExtension( filters[i]);

				// Skip wildcard extensions.
				if( extension.IndexOfAny( Path.GetInvalidFileNameChars()) < 0)
					extensionList.Add( extension);
			}

			// Extensions keep the order of their patterns; wildcard ones such as ".*" are left
			// out, so this array can be shorter than filters.
			this.extensions = (string[]) extensionList.ToArray( typeof( string));
		}

		public override string ToString()
		{
			return this.description;
		}
	}
}
