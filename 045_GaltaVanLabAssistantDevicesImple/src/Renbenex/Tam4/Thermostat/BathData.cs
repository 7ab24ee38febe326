/*
 * Holds one PtData and sets its adSpan, gain, offset, rRef, rFullRef and r0 to fixed defaults on
 * construction.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	public class BathData
	{		
		public PtData ptData = new PtData();
		
		public BathData()
		{
			this.ptData.adSpan = 5;
			this.ptData.gain = 5;
			this.ptData.offset = 0;
			this.ptData.rRef = 180;
			this.ptData.rFullRef = 182.2;
			this.ptData.r0 = 100;
		}
	}
}
