using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

using GaltaVan.Util;

using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Server.Server
{
    /// <summary>
    /// Helper interface for implementing simple bus interfaces.
    /// 
    /// MThis interface can be easily implemented by server buses.
    /// </summary>
    public class SimpleBusInterfaceHelper : SimpleBusInterface
	{
        #region Local Variables

        /// <summary>
        /// Mutex guarding the array with current snoopers.
        /// </summary>
        private object snooperMutex= new object();
        /// <summary>
        /// Array with current snoopers.
        /// 
        /// MBe carereful when modifying this.
        /// </summary>
        private SenderSocket[] snoopers= new SenderSocket[0];
        private ByteCounter byteCounter= new ByteCounter();

        #endregion // Local Variables

        #region Methods

        /// <summary>
        ///  Adds a snooper
        ///  takes effect immediately. the returned packet
        ///  is identical to the one the normal (not snooping) receiver receives.
        ///  Snoopers can only add additional action on the packet. An error inside
        /// an snooper will thus affect the proper routing of the packet.
        /// </summary>
        /// <param name="snooper"> a command receiver that will receive packets on send</param>
        public void addSnooper(SenderSocket snooper)
        {
            // Adding builds a new array instead of editing the old one, so a reader that already
            // holds the previous array keeps iterating a stable copy.
            lock(snooperMutex)
            {
                snoopers = ArrayUtilities.Add(snoopers, snooper);
            }
        }

        /// <summary>
        /// Removes a snooper - may be called from the snooper itself.
        /// takes effect immediately. It is safe to call from snoopers.
        /// </summary>
        /// <param name="snooper"> a command receiver that will receive packets on send</param>
        public void removeSnooper( SenderSocket snooper)
        {
            lock(snooperMutex)
            {
                // Removing also swaps in a new array; ArrayUtilities.Remove is given the current
                // array and its result replaces it under the same lock.
                snoopers = ArrayUtilities.Remove(snoopers, snooper);
            }
        }

        /// <summary>
        /// Implementation of the snooping method
        /// </summary>
        public void snoopedPacket(Packet packet, int port)
        {
            // Counts packet.end, the end offset, not the data length, so for a packet whose data
            // starts past zero the counted bytes exceed the payload.
            byteCounter.add(packet.end);
            byteCounter.idle();
            // Snoopers run while the lock is held, so a snooper that adds or removes snoopers from
            // another thread waits until the whole loop ends.
            lock(snooperMutex)
            {
                SenderSocket[] current = snoopers;
                for(int i=0;i<current.Length;i++)
                {
                    current[i].receiveBackwardPacket(packet, port);
                }
            }
        }

        ///<summary>
        /// Notifies snoopers Sendersocket that the sender has failed.
        ///
        /// Normally this method of the SenderSocket interface is only called
        /// once on any given connection and only if the connection fail.
        ///
        /// Snoopers should be removed on the first indication of sender error.
        ///</summary>
        public void SenderFailed()
		{
			// Every snooper is told of the failure under the lock, in registration order; an
			// exception from one stops the rest from hearing it.
			lock(snooperMutex)
			{
                SenderSocket[] current = snoopers;
                for(int i=0;i<current.Length;i++)
			    {
				    current[i].senderFailed();
			    }
			}
		}

        /// <summary>
        /// Dummy implementation.
        /// </summary>
        public void sendPacket(Packet packet, int address, int port)
        {
        }

        #endregion
    }
}
