/*
 * Carries an AccBoxUnit as event data; the unit is set once in the constructor and exposed
 * read-only.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
    public class AccBoxUnitEventArgs : EventArgs
    {
        private AccBoxUnit unit;

        public AccBoxUnitEventArgs(AccBoxUnit unit)
        {
            this.unit = unit;
        }
        
        public AccBoxUnit Unit
        {
            get { return unit; }
        }
    }
}
