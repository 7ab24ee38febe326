/*
 * A wizard button whose nested designer passes mouse clicks to the button at design time.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace GaltaVan.LabAssistant.UI
{
    [Designer(typeof(Designer))]
    internal class WizardButton:Button
    {
        public WizardButton()
        {
        }

        internal class Designer:System.Windows.Forms.Design.ControlDesigner
        {
            /// <summary>
            /// Returning true at every point gives each design-time click to the button itself.
            /// </summary>
            protected override bool GetHitTest(Point pt)
            {
                return true;
            }
        }

    }
}
