/*
 * Keeps a set of packet snoopers and hands each snooped packet, with its address and port, to
 * every snooper registered at that moment; this base itself cannot send.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Server.Server
{
    public class SimpleSnoopableBusBase : ISimpleSnoopableBus
    {
        private List<IPacketSnooper> snoopers = new List<IPacketSnooper>();
        /// <summary>
        /// Rebuilt under the lock on each add or remove, so readers can use it as an unchanging
        /// snapshot.
        /// </summary>
        private IPacketSnooper[] snooperArray = new IPacketSnooper[0];

        #region ISimpleSnoopableBus Members

        public void AddSnooper(IPacketSnooper snooper)
        {
            lock (snoopers)
            {
                snoopers.Add(snooper);
                snooperArray = snoopers.ToArray();
            }
        }

        public void RemoveSnooper(IPacketSnooper snooper)
        {
            lock (snoopers)
            {
                snoopers.Remove(snooper);
                snooperArray = snoopers.ToArray();
            }
        }

        public void SnoopedPacket(Packet packet, int address, int port)
        {
            IPacketSnooper[] currentSnoopers;

            lock (snoopers)
            {
                currentSnoopers = snooperArray;
            }


            // Snoopers are called outside the lock, so one may add or remove snoopers during its
            // call without deadlock; such changes apply from the next packet.
            for(int i =0; i < currentSnoopers.Length; i++)
            {
                currentSnoopers[i].SnoopedPacket(packet, address, port);
            }
        }

        #endregion

        #region ISimpleDeviceBus Members

        public virtual void SendPacket(Packet packet, int address, int port)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
