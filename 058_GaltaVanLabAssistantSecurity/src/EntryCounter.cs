/*
 * Hands out increasing entry numbers under a lock on the instance. The starting point can be
 * raised through LastEntryNo only until the first number is drawn; after that, setting it throws.
 */
using System;

namespace GaltaVan.LabAssistant.Security
{
	internal class EntryCounter
	{
		public EntryCounter()
		{
		}

        internal long LastEntryNo
        {
            get
            {
                lock (this)
                {
                    return lastEntryNo;
                }
            }
            set
            {
                lock (this)
                {
                    if ( counterStarted )
                    {
                        throw new InvalidOperationException(
                            "Cannot set LastEntryNo after the EntryCounter has started.");
                    }
                    // Lower values are ignored. For example, setting 40 then 25 keeps 40, and the
                    // next NextEntryNo call returns 41.
                    if ( value > lastEntryNo )
                    {
                        lastEntryNo = value;
                    }
                }
            }
        }

	    internal long NextEntryNo()
        {
            lock(this)
            {
                counterStarted = true;
                lastEntryNo++;
                return lastEntryNo;
            }
        }

        private long lastEntryNo = 0;
        private bool counterStarted = false;

    }
}
