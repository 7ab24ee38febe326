using System.Drawing;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump;

/// <summary>
/// The add-on class for the Renbenex device.
/// </summary>
public class LabAssistantClientAddOn
{
	#region Static Methods		

	/// <summary>
	/// Initializes the add-on.
	/// </summary>
	public static void Initialize (  )
	{
		// The shared accessories add-on is initialized before any of the device UIs below are
		// registered.
		TamAccessoriesCommonAddOn.Initialize();
	
		DeviceUIInfo luiInfo = new DeviceUIInfo(typeof( LundPumpControlForm), typeof( LundPumpMiniForm), ImageLoader.loadBitmapFromResource( typeof( LundPumpControlForm), @"syringe_sm.bmp", true));
		// The pump is keyed by the full type name of LundPumpDevice, so renaming the class or
		// moving it to another namespace changes the key.
		DeviceUIManager.RegisterDeviceInfo(typeof( LundPumpDevice).ToString( ), luiInfo);
		DeviceUIInfo mfcInfo = new DeviceUIInfo(typeof( MassFlowControlForm), typeof( MassFlowMiniForm), ImageLoader.loadBitmapFromResource( typeof( MassFlowControlForm), @"massflow_sm.bmp", true));
		// The two flow units use literal keys, and both share the same forms and icon.
		DeviceUIManager.RegisterDeviceInfo("FlowControl3811", mfcInfo);
		DeviceUIInfo periInfo = new DeviceUIInfo(typeof( MassFlowControlForm), typeof( MassFlowMiniForm), ImageLoader.loadBitmapFromResource( typeof( MassFlowControlForm), @"massflow_sm.bmp", true));
		DeviceUIManager.RegisterDeviceInfo("Peristaltic3814", periInfo);
	}

	/// <summary>
	/// Starts the add-on when the application using the add-on
	/// is started.
	/// </summary>
	/// <param name="args">The commandline parameters used to start the application</param>
	public static void Start ( string[] args )
	{
	}

	/// <summary>
	/// Called when the application using the add-on is shutting down.
	/// </summary>
	public static void ShutDown (  )
	{
	}
	#endregion

}
