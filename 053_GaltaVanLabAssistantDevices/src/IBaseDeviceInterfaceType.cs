/*
 * Describes a device interface type by its identifier, its singular and plural names, and its
 * small and large images.
 */
using System.Drawing;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for IBaseDeviceInterfaceType.
	/// </summary>
	public interface IBaseDeviceInterfaceType
	{
		string Identifier
		{
			get;
		}

		string Name
		{
			get;
		}

		string PluralName
		{
			get;
		}

		Image SmallImage
		{
			get;
		}

		Image LargeImage
		{
			get;
		}
	}
}
