/*
 * Bundles the user-interface pieces registered for one device type: a control form type, a mini
 * viewer type and two images. Values are set only in a constructor and read through get-only
 * properties, and the three-argument constructor leaves LargeImage null.
 */
namespace GaltaVan.LabAssistant.Devices
{
	using System;
	using System.Drawing;

	public class DeviceUIInfo
	{
		private Type controlFormClass;
		private Type miniViewerClass;
		private Image smallImage;
		private Image largeImage;

		public Type ControlFormClass{ get { return this.controlFormClass; } }
		public Type MiniViewerClass{ get { return this.miniViewerClass; } }
		public Image SmallImage{ get { return this.smallImage; } }
		public Image LargeImage{ get { return this.largeImage; } }

		public DeviceUIInfo( Type controlFormClass, Type miniViewerClass, Image smallImage, Image largeImage )
		{
			this.controlFormClass = controlFormClass;
			this.miniViewerClass = miniViewerClass;
			this.smallImage = smallImage;
			this.largeImage = largeImage;
		}

		public DeviceUIInfo( Type controlFormClass, Type miniViewerClass, Image smallImage )
		{
			this.controlFormClass = controlFormClass;
			this.miniViewerClass = miniViewerClass;
			this.smallImage = smallImage;
		}
	}
}
