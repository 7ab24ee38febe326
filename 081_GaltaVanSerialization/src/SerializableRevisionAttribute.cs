using System;

namespace GaltaVan.Serialization
{
	/// <summary>
	/// The revision of a class's serialized layout; raise it when the layout changes, so that
	/// data written before can still be read (see <see cref="SerializableVersion"/>).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = false)]
	public sealed class SerializableRevisionAttribute : Attribute
	{
		private readonly int revision;

		public SerializableRevisionAttribute(int revision)
		{
			this.revision = revision;
		}

		public int Revision
		{
			get { return revision; }
		}
	}
}
