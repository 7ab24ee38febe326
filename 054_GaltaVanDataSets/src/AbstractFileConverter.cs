/*
 * Maps files to and from Dataset values through a static, ordered list of converters. The static
 * constructor registers the built-in converter first, so it is asked before any converter added
 * later through RegisterConverter. CreateDataSet and CreateFile ask each converter in turn and
 * return the first non-null answer. They throw DataSetException when no converter accepts the
 * input.
 */
using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Converts AbstractFile instances to and from Dataset values using registered converters.
	/// </summary>
	public class AbstractFileConverter
	{
        #region Class Private Constructor DefaultFilesConverter
		/// <summary>
		/// The default Dataset-based AbstractFile converter
		/// </summary>
		private class DefaultFilesConverter : IAbstractFileConverter
		{
			/// <summary>
			/// Returns null for any file type it does not handle, so the outer loop moves on to the
			/// next registered converter.
			/// </summary>
			public Value CreateDataSet(AbstractFile file)
			{
				// DiskFile is tested before UnqualifiedFile, so a file matching both always gets
				// the disk layout.
				if (file is DiskFile)
				{
					DataSet result = new DataSet();
					result.BeginBuild();
					result.SetStringConstant("type", "DiskFile");
					result.SetStringConstant("filePath", ((DiskFile) file).FilePath);
					// The revision is written only when it is not Guid.Empty. CreateFile reads a
					// missing "revision" back as Guid.Empty, so a file with no revision survives
					// the round trip.
					if (file.RevisionId != Guid.Empty)
						result.SetStringConstant("revision", file.RevisionId.ToString());
					result.EndBuild();
					return result;
				}
				else if (file is UnqualifiedFile)
				{
					DataSet result = new DataSet();
					result.BeginBuild();
					result.SetStringConstant("type", "UnqualifiedFile");
					result.SetStringConstant("name", file.Name);
					result.EndBuild();
					return result;
				}
				return null;
			}

			public AbstractFile CreateFile(Value value)
			{
				if (value is DataSet)
				{
					DataSet ds = (DataSet) value;
					// The weak lookup plus the "as" cast gives null for a missing or non-string
					// "type", and the method then returns null instead of throwing.
					StringValue type = ds.getValueWeak("type") as StringValue; 
					if (type != null)
					{
						// An unknown type string matches no case and falls through to the null
						// return.
						switch (type.Get())
						{
							case "UnqualifiedFile":
								return new UnqualifiedFile(ds.getString("name"));
							case "DiskFile":
								string filePath = ds.getString("filePath");
								Guid revision = Guid.Empty;
								StringValue revisionValue = ds.getValueWeak("revision") as StringValue;
								if (revisionValue != null)
									revision = new Guid(revisionValue.Get());
								return new DiskFile(filePath, revision);
						}
					}
				}
				return null;
			}
		}
		#endregion
		
		#region Class Variables
		/// <summary>
		/// Holds the registered converters in the order they were added, which is the order they
		/// are consulted.
		/// </summary>
		static ArrayList converters;
		#endregion

		#region Class Constructor
		static AbstractFileConverter()
		{
			converters = new ArrayList();
			RegisterConverter(new DefaultFilesConverter());
		}
		#endregion

		#region Class Methods
		public static void RegisterConverter(IAbstractFileConverter converter)
		{
			converters.Add(converter);
		}

		public static Value CreateDataSet(AbstractFile file)
		{
			// The first converter that returns non-null wins. A later converter for the same file
			// type is reached only if every earlier one declines.
			foreach (IAbstractFileConverter converter in converters)
			{
				Value result = converter.CreateDataSet(file);
				if (result != null)
					return result;
			}
			throw new DataSetException("No converter is registered for the supplied file.");
		}

		public static AbstractFile CreateFile(Value value)
		{
			foreach (IAbstractFileConverter converter in converters)
			{
				AbstractFile result = converter.CreateFile(value);
				if (result != null)
					return result;
			}
			throw new DataSetException("The supplied value cannot be used to create an AbstractFile.");
		}
		#endregion
	}
}
