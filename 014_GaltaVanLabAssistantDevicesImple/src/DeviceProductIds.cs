/*
 * String constants naming the two HP multimeter product identifiers.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP
{
	public class DeviceProductIds
	{
		public const String PID_HP_MULTIMETER_34401A = "HP34401A";
		public const String PID_HP_MULTIMETER_34970A = "HP34970A";
	}
}
