/*
 * Abstract callback invoked when a heater pulse ends; deriving from MarshalByRefObject lets remote
 * callers reach it by reference.
 */
using System;
using GaltaVan.Util;
using System.Runtime.Remoting.Lifetime;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public abstract class HeaterPulseCompletedListener : MarshalByRefObject
	{
		public abstract void HeaterPulseCompleted(object source, HeaterPulseCompletedEventArgs e);
	}
	
}
