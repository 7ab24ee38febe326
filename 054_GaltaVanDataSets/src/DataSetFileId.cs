namespace GaltaVan.DataSets
{
	using System;
	
	/// <summary> This class is used to store a dataset fileid consisting of a guid that uniquely
	/// identifies a dataset file. The fileid can be used for caches,
	/// handling references etc.
	/// <p>
	/// The intend is that most datasets that have server origins will have a fileid.
	/// </summary>
	[Serializable]
	public sealed class DataSetFileId
	{
		public DataSetFileId()
		{
			id = System.Guid.NewGuid();
		}
		
		public DataSetFileId(System.String idStr)
		{
			// Accepts ids with or without surrounding braces, e.g. "{x}" becomes "x" before Guid
			// parsing.
			idStr = stripBrackets(idStr);
			id = new System.Guid(idStr);
		}
		
		public override System.String ToString()
		{
			return id.ToString();
		}
		
		public System.Guid ToGuid()
		{
			return id;
		}
		
		private System.String stripBrackets(System.String idStr)
		{
			if (idStr.Length >= 2 && idStr[0] == '{' && idStr[idStr.Length - 1] == '}')
			{
				return idStr.Substring(1, (idStr.Length - 1) - (1));
			}
			else
			{
				return idStr;
			}
		}
		
		/// <summary> Compares to another DataSetFileId</summary>
		public  override bool Equals(System.Object other)
		{
			// Requires the exact type, so equality depends only on the Guid; GetHashCode uses the
			// same Guid to stay consistent.
			return other != null && other.GetType().Equals(typeof(DataSetFileId)) && id.Equals(((DataSetFileId) other).id);
		}
		
		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

        private System.Guid id;
	}
}
