using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;

namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL
{
	internal class HRDLManager
	{
		/// <summary>
		/// Poll delay in ms.
		/// </summary>		
		private static VanillaTimer timer = new VanillaTimer(new EventHandler(Poll),1000);
	
		/// <summary>
		/// Resets the counter so a restarted poll gets the full allowance again.
		/// </summary>
		internal static void Start()
		{
			numTries = 0;
			timer.Enabled = true;
		}

		internal static void Stop()
		{
			timer.Enabled = false;
		}

		private static void Poll(object sender, EventArgs e)
		{
			PollNewHRDLs();
		}

		/// <summary>
		/// Poll for a new HRDL unit and create a device for it; stop once the maximum number of tries is exceeded.
		/// </summary>
		private static void PollNewHRDLs()
		{
			// Every poll counts, whether it opens a unit, finds nothing or fails.
			numTries++;
			
			// Polling stops after the 61st poll.
			if(numTries > MaxTries)
			{
				timer.Enabled = false;
			}

			HRDLInterface device = HRDLInterface.OpenUnit();
			if(device == null)
				return;

			TAMAirServerDevice tam = new TAMAirServerDevice(device);
			
		}

		private static int numTries = 0;
		/// <summary>
		/// To reduce CPU load.
		/// </summary>
		private const int MaxTries = 60;

	}
}
