/*
 * Registers heatsinks and returns a listener for each one, which RemoveHeatsink later takes back.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface IHeatsinkSetListener {

		IHeatsinkListener AddHeatsink(IHeatsink heatsink);
		void RemoveHeatsink(IHeatsinkListener heatsinkListener);
	}
}
