/*
 * Gives the dialog a constructor that builds eight tabs, each taking one measured current or
 * voltage.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public partial class HeaterCalibrationForms : System.Windows.Forms.Form
	{
		public HeaterCalibrationForms()
		{
			// Without this call every control field stays null.
			InitializeComponent();
		}
	}
}
