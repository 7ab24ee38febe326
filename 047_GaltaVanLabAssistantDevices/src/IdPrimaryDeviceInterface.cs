namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Identifies the primary interface of a device. All instances are equal.
	/// </summary>
	public class IdPrimaryDeviceInterface : ISubIdDeviceInterface
	{
		/// <summary>
		/// The shared identifier instance.
		/// </summary>
		public static readonly IdPrimaryDeviceInterface Id = new IdPrimaryDeviceInterface();

		/// <summary>
		/// A collection holding only the shared identifier.
		/// </summary>
		public static readonly SubIdDeviceInterfaceCollection IdCollection = new SubIdDeviceInterfaceCollection(new IdPrimaryDeviceInterface[] { Id });

		/// <summary>
		/// Any two instances of exactly this type are equal, so any instance can stand for Id;
		/// subclasses never equal this type.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (obj.GetType() != GetType())
				return false;
			return true;
		}

		/// <summary>
		/// A constant hash keeps equal instances in the same bucket, as Equals requires.
		/// </summary>
		public override int GetHashCode()
		{
			return 55;
		}
	}
}
