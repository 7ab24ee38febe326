/*
 * Suppresses spikes in readouts. A readout counts only if it lies in 0..16777216 and differs from
 * the previous raw readout by at most 65536; otherwise the last accepted value is returned.
 */
#region Using directives

using System;

#endregion

//------------------------------------------------------------------------
//------------------------------------------------------------------------
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    public class ADSpikeFilter
    {
        int minAbs;

        int maxAbs = 1 << 24;
        int maxDelta = 1 << 16;
        int lastReadout;
        bool hasLastReadout;
        int lastGoodValue;
        //--------------------------------------------------------------------
        public int filter(int adReadout)
        {
            bool good = ((adReadout >= minAbs) && (adReadout <= this.maxAbs));
            if (hasLastReadout)
            {
                // The jump is measured against the previous raw readout, even a rejected one, so
                // after a spike the next reading is compared with the spike. Example: 1000 then
                // 90000 returns 1000 both times.
                int delta = Math.Abs(adReadout - lastReadout);
                if (delta > maxDelta)
                    good = false;

            }
            if (good)
                this.lastGoodValue = adReadout;
            this.lastReadout = adReadout;
            this.hasLastReadout = true;

            // Returns 0 until a first readout is accepted.
            return lastGoodValue;
        }
        //--------------------------------------------------------------------
    }
}
