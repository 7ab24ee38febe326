/*
 * Holds one compile-time flag, HackResetEnabled, which is fixed to true.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
	public class ADHI7190Info {
		
		public const bool HackResetEnabled = true;

	}
}
