/*
 * Keeps a static registry from device type id to DeviceUIInfo and builds device UI from it. A
 * type's info must be registered first. CreateDeviceControlForm and CreateDeviceMiniViewer then
 * find it through a DeviceCache and build the registered control by reflection through its
 * one-Device constructor. They return null when nothing is registered. Separately, the class
 * tracks which device ids have a minimized mini viewer, saves that list as a user setting, and
 * raises DeviceViewerStateChanged when the state changes.
 */
namespace GaltaVan.LabAssistant.Devices
{
	using System;
	using System.Drawing;
	using System.Collections.Specialized;
	using System.Reflection;
	
	using GaltaVan.UI;
	using GaltaVan.Util;

	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.UI;

	public class DeviceUIManager
	{
		internal static readonly Bitmap SmallFullLockImage = ImageLoader.loadBitmapFromResource( typeof (DeviceUIManager), "fulldevicelock_sm.bmp", true );
		internal static readonly Bitmap SmallPartialLockImage = ImageLoader.loadBitmapFromResource( typeof (DeviceUIManager), "partialdevicelock_sm.bmp", true );

		public static event DeviceEventHandler DeviceViewerStateChanged;

		/// <summary>
		/// Filled only through RegisterDeviceInfo and read by every lookup below.
		/// </summary>
		private static HybridDictionary registeredDeviceInfos = new HybridDictionary();
		/// <summary>
		/// Holds the device ids whose mini viewer is minimized. The static constructor replaces
		/// this empty array with the saved user setting.
		/// </summary>
		private static string[] minimizedViewers = new string[0];

		// Don't store the setting per sample since it is highly dependent on the user exactly which
		// device viewers are to be shown by default, which differs from user to user.

		static DeviceUIManager()
		{
			minimizedViewers = LabAssistantSettings.GetUserSetting( "MinimizedDeviceViewers", new string[0] );
		}

		/// <summary>
		/// Creates a device control form that can be used to control the device defined
		/// by the device cache supplied.
		/// </summary>
		/// <param name="deviceCache">The device cache containing the device to be controlled, and possibly a device control form registered for that device.</param>
		/// <returns>A device control form capable of controlling the supplied device,
		/// or <see langword="null"/> if no registered device control form exists for the specified device!</returns>
		public static DeviceForm CreateDeviceControlForm( DeviceCache deviceCache )
		{
			string idDeviceType = deviceCache.IdDeviceType;
			// HybridDictionary yields null for a missing key, so an unregistered type returns null
			// here.
			DeviceUIInfo info = (DeviceUIInfo) registeredDeviceInfos[ idDeviceType ];

			if( info == null )
				return null;

			Type deviceControlFormType = info.ControlFormClass;

			if( deviceControlFormType != null )
			{
				Type[] constructorArgumentTypes = new Type[] { typeof(Device) };

				// The registered type must have a public constructor taking exactly one Device, or
				// the registration is treated as invalid.
				ConstructorInfo constructorInfo = deviceControlFormType.GetConstructor( constructorArgumentTypes );
				
				if( constructorInfo == null )
					throw new InvalidDeviceViewerException( "The device control form registered for " + typeof ( Device ) + " is invalid." );
				
				object[] constructorArguments = new object[] { deviceCache.Device };
						
				try
				{
					// Invoke wraps exceptions thrown inside the constructor in
					// TargetInvocationException. A result that is not a Control fails the cast and
					// lands in the general catch.
					System.Windows.Forms.Control deviceControlFormControl = (System.Windows.Forms.Control) constructorInfo.Invoke( constructorArguments );
					return new DeviceForm( deviceCache.Device, deviceControlFormControl );
				}
				catch( TargetInvocationException err )
				{
					// A communication failure while the control is built is not treated as a bad
					// registration. The caller gets null, just as when no form is registered.
					if( ExceptionManager.IsCommunicationException( err.InnerException ) )
						return null;
					else
						throw new InvalidDeviceViewerException( "The device control form registered for " + typeof ( Device ) + " is invalid.", err.InnerException );
				}
				catch( Exception err )
				{
					throw new InvalidDeviceViewerException( "The device control form registered for " + typeof ( Device ) + " is invalid.", err );
				}
			}

			// Reached when the type is registered but has no control form type.
			return null;
		}

		public static System.Windows.Forms.Control CreateDeviceMiniViewer( DeviceCache deviceCache )
		{
			string idDeviceType = deviceCache.IdDeviceType;
			DeviceUIInfo info = (DeviceUIInfo) registeredDeviceInfos[ idDeviceType ];

			if( info == null )
				return null;

			Type deviceMiniViewerType = info.MiniViewerClass;

			if( deviceMiniViewerType != null )
			{
				Type[] constructorArgumentTypes = new Type[] { typeof(Device) };

				// The same rules as for the control form apply, except that the built control is
				// returned without a DeviceForm around it.
				ConstructorInfo constructorInfo = deviceMiniViewerType.GetConstructor( constructorArgumentTypes );
				
				if( constructorInfo == null )
					throw new InvalidDeviceViewerException( "The device mini viewer registered for " + typeof ( Device ) + " is invalid." );
				
				object[] constructorArguments = new object[] { deviceCache.Device };
						
				try
				{
					System.Windows.Forms.Control deviceMiniViewerControl = (System.Windows.Forms.Control) constructorInfo.Invoke( constructorArguments );
					return deviceMiniViewerControl;
				}
				catch( TargetInvocationException err )
				{
					if( ExceptionManager.IsCommunicationException( err.InnerException ) )
						return null;
					else
						throw new InvalidDeviceViewerException( "The device mini viewer registered for " + typeof ( Device ) + " is invalid.", err.InnerException );
				}
				catch( Exception err )
				{
					throw new InvalidDeviceViewerException( "The device mini viewer registered for " + typeof ( Device ) + " is invalid.", err );
				}
			}

			return null;
		}

		public static Image GetSmallImage( DeviceCache deviceCache )
		{
			string idDeviceType = deviceCache.IdDeviceType;
			DeviceUIInfo info = (DeviceUIInfo) registeredDeviceInfos[ idDeviceType ];

			if( info == null )
				return null;

			return info.SmallImage;
		}

		public static Image GetSmallImage( Device device )
		{
			// Resolves the device's cache first, so the image comes from the registration for its
			// device type.
			return GetSmallImage( DeviceCacheManager.GetDeviceCache( device ) );
		}

		private static void SaveMinimizedViewers()
		{
			LabAssistantSettings.SetUserSetting( "MinimizedDeviceViewers", minimizedViewers );
		}

		public static void MinimizeMiniViewer( DeviceCache deviceCache )
		{
			// This guard keeps each id in the list at most once, and it saves and raises the event
			// only when the state really changes.
			if( !IsMiniViewerMinimized( deviceCache ) )
			{
				minimizedViewers = ArrayUtilities.Add( minimizedViewers, deviceCache.IdDevice );
				SaveMinimizedViewers();

				if( DeviceViewerStateChanged != null )
					DeviceViewerStateChanged( null, new DeviceEventArgs( deviceCache.Device ) );
			}
		}

		public static void MaximizeMiniViewer( DeviceCache deviceCache )
		{
			if( IsMiniViewerMinimized( deviceCache ) )
			{
				minimizedViewers = ArrayUtilities.Remove( minimizedViewers, deviceCache.IdDevice, false );
				SaveMinimizedViewers();
				if( DeviceViewerStateChanged != null )
					DeviceViewerStateChanged( null, new DeviceEventArgs( deviceCache.Device ) );
			}
		}
	
		public static bool IsMiniViewerMinimized( DeviceCache deviceCache )
		{
			// Compares device ids by string equality. For example, with the list {"A","B"}, the id
			// "B" is found at index 1, giving true.
			return Array.IndexOf( minimizedViewers, deviceCache.IdDevice ) >= 0;
		}

		public static void RegisterDeviceInfo( string idDeviceType, DeviceUIInfo info )
		{
			DeviceUIInfo existingDeviceUIInfo = (DeviceUIInfo) registeredDeviceInfos[ idDeviceType ];

			// The first registration for a type id wins, and later calls with the same id are
			// ignored without error.
			if( existingDeviceUIInfo != null )
				return;

			registeredDeviceInfos[ idDeviceType ] = info;
		}
	}
}
