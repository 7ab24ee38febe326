/*
 * A static registry with one slot per port handler, each with a plain getter and setter. Handlers
 * are set by code elsewhere and read wherever a device needs its port. The slots are typed by what
 * the port supports: variable speed RS232, plain RS232, optionally variable speed RS232, or USB.
 * Every slot starts as null and nothing here locks or validates, so readers must handle a slot
 * that has not been filled yet.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
	public class PortHandlerManager
	{
		/// <summary>
		/// Backing fields are static, so every user of the process sees and replaces the same
		/// handler; a set overwrites the previous one.
		/// </summary>
		private static IRS232VarSpeedPortHandler accBoxPortHandler = null;
		private static IRS232VarSpeedPortHandler scpiPortHandler = null;
		private static IRS232PortHandler digBoxPortHandler = null;
		private static IRS232OptionallyVarSpeedPortHandler grantPrethermostatHandler = null;
		private static IRS232OptionallyVarSpeedPortHandler haakePrethermostatHandler = null;
		private static IRS232PortHandler compoWay485PortHandler = null;
        private static IRS232PortHandler picoADC16PortHandler = null;
        private static IUSBPortHandler usbPortHandler = null;

		/// <summary>
		/// Getters return whatever was last set, or null if nothing has been set yet.
		/// </summary>
		public static IRS232VarSpeedPortHandler AccBoxPortHandler
		{
			get { return accBoxPortHandler; }
			set { accBoxPortHandler = value; }
		}
		public static IRS232VarSpeedPortHandler SCPIPortHandler
		{
			get { return scpiPortHandler; }
			set { scpiPortHandler = value; }
		}
		public static IRS232PortHandler DigBoxPortHandler
		{
			get { return digBoxPortHandler; }
			set { digBoxPortHandler = value; }
		}
		public static IRS232OptionallyVarSpeedPortHandler GrantPrethermostatPortHandler
		{
			get { return grantPrethermostatHandler; }
			set { grantPrethermostatHandler = value; }
		}
		public static IRS232OptionallyVarSpeedPortHandler HaakePrethermostatPortHandler
		{
			get { return haakePrethermostatHandler; }
			set { haakePrethermostatHandler = value; }
		}
		public static IRS232PortHandler CompoWay485PortHandler
		{
			get { return compoWay485PortHandler; }
			set { compoWay485PortHandler = value; }
		}
		public static IRS232PortHandler PicoADC16PortHandler
        {
            get { return picoADC16PortHandler; }
            set { picoADC16PortHandler = value; }
        }

		public static IUSBPortHandler UsbPortHandler
		{
			get { return usbPortHandler; }
			set { usbPortHandler = value; }
		}
        
    }
}
