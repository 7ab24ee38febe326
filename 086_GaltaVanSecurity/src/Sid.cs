namespace GaltaVan.Security
{
	/// <summary>A security identifier of a user or group, in its string form ("S-1-5-21-...").</summary>
	public sealed class Sid
	{
		private readonly string value;

		public Sid(string value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return value;
		}
	}
}
