using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Defines	a file id type.
	/// </summary>
	[Serializable]
	public	struct DbFileId
	{
		/// <summary>
		/// Value type. A default DbFileId holds Guid.Empty and therefore equals Empty.
		/// </summary>
		private	Guid id;

		/// <summary>
		/// Constructs a new DbFileId object.
		/// </summary>
		public DbFileId(string idString)
		{
			id = new Guid( idString	);
		}

		/// <summary>
		/// Constructs a new DbFileId object.
		/// </summary>
		public DbFileId(Guid id)
		{
			this.id	= id;
		}

		/// <summary>
		/// Constructs a new DbFileId object.
		/// </summary>
		public DbFileId(byte[] data)
		{
			// Needs a 16-byte array, the same layout that ToByteArray returns.
			id = new Guid(data);
		}

		///	<summary>
		/// Creates	a new id.
		/// </summary>
		public static DbFileId NewId()
		{
			return new DbFileId(Guid.NewGuid());
		}

		/// <summary>
		/// Returns the guid of the id.
		/// </summary>
		public Guid	ToGuid()
		{
			return id;
		}

		public byte[] ToByteArray()
		{
			return id.ToByteArray();
		}

		public override	string ToString()
		{
			return id.ToString();
		}

		public override	bool Equals(object obj)
		{
			// A boxed DbFileId compares by guid. Any other type is unequal.
			return (obj	is DbFileId) &&	id == ((DbFileId)obj).id;
		}

		public override	int	GetHashCode()
		{
			return id.GetHashCode();
		}

		public static bool operator==(DbFileId id1,	DbFileId id2)
		{
			return id1.id == id2.id;
		}

		public static bool operator!=(DbFileId id1,	DbFileId id2)
		{
			return id1.id != id2.id;
		}

		///	<summary>
		/// Defines	an empty file id.
		/// </summary>
		public static readonly DbFileId	Empty =	new	DbFileId(Guid.Empty);
	}
}
