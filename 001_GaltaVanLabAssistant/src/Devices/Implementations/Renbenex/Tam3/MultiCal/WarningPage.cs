/*
 * Shows the device's warnings in this form: the constructor builds a warning viewer from the
 * device's warning server and docks it into a panel that fills the whole client area. The show and
 * hide callbacks take no action.
 */
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
    public partial class WarningPage : Form, IDisplayStateListener
    {
	private readonly MultiCalorimeterDevice m_device;
	private readonly MultiCalorimeterDeviceCache m_deviceCache;
	private readonly WarningViewerControl m_warningViewerControl;

	public WarningPage( MultiCalorimeterDevice device )
		: base()
	{
		m_device = device;
		m_deviceCache =
			( MultiCalorimeterDeviceCache ) DeviceCacheManager.GetDeviceCache( m_device );

            // This must run before the viewer is added, because it is what creates panelViewer.
            InitializeComponent();

            m_warningViewerControl = new WarningViewerControl( m_device.WarningServer );
            this.panelViewer.Controls.Add( this.m_warningViewerControl );
            this.m_warningViewerControl.Dock = DockStyle.Fill;
	}

        public void OnShow()
        {

        }

        public void OnHide()
        {

        }
    }
}
