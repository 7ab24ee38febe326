/*
 * One acquisition of a RemoteResource; when released, it calls Remove(this) on that resource.
 */
namespace GaltaVan.Util
{
	/// <summary>One holding of a <see cref="RemoteResource"/>.</summary>
	public class AcquiredRemoteResource : RemoteAcquisition
	{
		private readonly RemoteResource resource;

		internal AcquiredRemoteResource(RemoteResource resource)
		{
			this.resource = resource;
		}

		protected override void OnReleased()
		{
			resource.Remove(this);
		}
	}
}
