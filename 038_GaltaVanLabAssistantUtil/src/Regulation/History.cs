using System;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	/// <summary>
	/// Identifies a history by name.
	/// </summary>
	public class NamedHistory : IHistoryId
	{
		#region Fields
		public readonly string Name;
      #endregion

      #region Constructor
		public NamedHistory(string name) 
		{
         Name = name;
      }
      #endregion
	}

	/// <summary>
	/// Identifies a history by integer index.
	/// </summary>
	public class IndexedHistory : IHistoryId
	{
		#region Fields
		public readonly int Index;
      #endregion

      #region Constructor
		public IndexedHistory(int index) 
		{
         Index = index;
      }
      #endregion
	}
}
