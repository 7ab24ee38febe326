/*
 * Hosts a multi-calorimeter signals display inside a bordered panel. Pins the display to the
 * panel's top-left corner and sizes it to the panel's whole client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Embedded
{
    public partial class MiniCalorimetersStatusControl : UserControl
    {
        public MiniCalorimetersStatusControl( MultiCalorimeterDevice device )
        {
            InitializeComponent();
            
            // Subscribed before the first sizing so that every later change to the panel's client
            // area resizes the display.
            this.signalsPanel.ClientSizeChanged += 
                new EventHandler( this.signalsPanel_ClientSizeChanged );

            // Sizes the display once now, because the event reports only later changes.
            EnforceSize();


            this.multiCalSignalsControl.Device = device;
        }

        private void EnforceSize ()
        {
            Size fullSize = this.signalsPanel.ClientSize;
            
            this.multiCalSignalsControl.Location = Point.Empty;
            this.multiCalSignalsControl.Size = fullSize;
            // FixSize is kept equal to Size; both take the panel's client size.
            this.multiCalSignalsControl.FixSize = fullSize;
        }
        
        private void signalsPanel_ClientSizeChanged( 
            object sender, 
            EventArgs e )
        {
            EnforceSize();
        }
    }
}
