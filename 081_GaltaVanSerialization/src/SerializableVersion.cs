using System;

namespace GaltaVan.Serialization
{
	/// <summary>
	/// The revision of a class's serialized layout that a stored object was written with, handed
	/// to the object as it is read back so that it reads the layout of that revision.
	/// </summary>
	[Serializable]
	public sealed class SerializableVersion
	{
		private readonly int revision;

		public SerializableVersion(int revision)
		{
			this.revision = revision;
		}

		/// <summary>The revision (see <see cref="SerializableRevisionAttribute"/>); 0 for a class that names none.</summary>
		public int Revision
		{
			get { return revision; }
		}

		public override string ToString()
		{
			return "Revision " + revision;
		}
	}
}
