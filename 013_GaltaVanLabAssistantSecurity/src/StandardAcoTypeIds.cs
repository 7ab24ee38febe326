/*
 * Fixed Guid ids for four object types (security server, results database, device, experiment),
 * held in a sealed class whose private constructor blocks creating instances.
 */
using System;

namespace GaltaVan.LabAssistant.Security
{
    public sealed class StandardAcoTypeIds
    {
        private StandardAcoTypeIds()
        {
        }

        public readonly static Guid SecurityServer =
            new Guid("{1A381725-5944-4A9A-A644-48E846BBA738}");

	    public readonly static Guid ResultsDb = 
			new Guid("{5089DA20-E511-4ebd-9AEC-127EE5E668F7}");

        public readonly static Guid Device = 
			new Guid("{ad68c28f-940d-4035-8985-ace4d770ca61}");

	    public readonly static Guid Experiment = 
			new Guid("{8bcd85b3-ffdf-47e5-95c7-67b954944c99}");
    }
}
