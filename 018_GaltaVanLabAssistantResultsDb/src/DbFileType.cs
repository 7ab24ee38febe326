using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Immutable description of a file type, identified by Id.
	/// </summary>
	[System.Serializable()]
	public class DbFileType
	{
		private int id;
		private string type;
		private string description;

		public DbFileType( int id, string type, string description)
		{
			this.id = id;
			this.type = type;
			this.description = description;
		}

		/// <summary>
		/// Unique id for this file info.
		/// </summary>
		public int Id{
			get{ return id;}
		}

		/// <summary>
		/// The area that the type concerns
		/// </summary>
		public string Type{
			get{ return this.type;}
		}

		/// <summary>
		/// Description of the type.
		/// </summary>
		public string Description{
			get{ return this.description;}
		}
	}
}
