using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Defines	a project id type.
	/// </summary>
	[Serializable]
	public sealed class	DbProjectId
	{
		/// <summary>
		/// Reference type, so a variable can be null. The operators below treat null as a value:
		/// null equals null and nothing else.
		/// </summary>
		private	Guid id;

		/// <summary>
		/// Constructs a new DbProjectId object.
		/// </summary>
		public DbProjectId(string idString)
		{
			id = new Guid( idString	);
		}

		/// <summary>
		/// Constructs a new DbProjectId object.
		/// </summary>
		public DbProjectId(Guid id)
		{
			this.id	= id;
		}

		/// <summary>
		/// Constructs a new DbProjectId object.
		/// </summary>
		public DbProjectId(byte[] data)
		{
			id = new Guid(data);
		}

		///	<summary>
		/// Creates	a new id.
		/// </summary>
		public static DbProjectId NewId()
		{
			return new DbProjectId(Guid.NewGuid());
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
			return (obj	is DbProjectId) && id == ((DbProjectId)obj).id;
		}

		public override	int	GetHashCode()
		{
			return id.GetHashCode();
		}

		public static bool operator==(DbProjectId id1, DbProjectId id2)
		{
			// The casts to object avoid calling this operator again, which would recurse without
			// end.
			if ((object)id1 != null)
			{
				return ((object)id2	!= null) && id1.id == id2.id;
			}
			else
			{
				return ((object)id2	== null);
			}
		}

		public static bool operator!=(DbProjectId id1, DbProjectId id2)
		{
			if ((object)id1 != null)
			{
				// Compares the guids only after checking that id2 is not null, so a non-null id
				// compared with null never throws.
				return ((object)id2	== null) ||	id1.id != id2.id;
			}
			else
			{
				return !((object)id2 == null);
			}
		}

		///	<summary>
		/// Defines	an empty project id.
		/// </summary>
		public static readonly DbProjectId Empty = new DbProjectId(	Guid.Empty);

		/// <summary>
		/// Defines	a root id.
		/// </summary>
		/// <remarks>
        /// The root id is currently defined as "08418C83-F1DA-4da9-856B-FFC6CD9F3548"
		/// </remarks>
		public static readonly DbProjectId Root	= new DbProjectId("08418C83-F1DA-4da9-856B-FFC6CD9F3548");
    }
}
