using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// An object that the audit trail is shown for: its id and the kind of id.
	/// </summary>
	[Serializable]
	public class SpecifiedObject
	{
		private ObjectIdType idType;
		private Guid idObject;

		public SpecifiedObject(ObjectIdType idType, Guid idObject)
		{
			this.idType = idType;
			this.idObject = idObject;
		}

		/// <summary>
		/// An object whose kind of id is not known.
		/// </summary>
		public SpecifiedObject(Guid idObject)
			: this(ObjectIdType.Unknown, idObject)
		{
		}

		public ObjectIdType IdType
		{
			get { return idType; }
		}

		public Guid IdObject
		{
			get { return idObject; }
		}
	}
}
