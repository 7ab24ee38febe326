/*
 * Gives one caller at a time exclusive use of an HP34401A server device. FindHPDeviceManager first
 * returns any manager still alive in a static list of weak references, pruning dead entries as it
 * goes. If none is alive, it wraps the first HP34401AServerDevice reported by the server device
 * list in a new manager and records it. A caller then calls Allocate to get a handle, passes that
 * handle to GetDevice while working, and disposes it to release the device to the next caller.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
    class MultiMeterManager {

        /// <summary>
        /// The one device this manager guards; every handle from this manager leads to it.
        /// </summary>
        private readonly HP34401AServerDevice m_hpServer;

        /// <summary>
        /// True from a successful Allocate until the matching handle is first disposed.
        /// </summary>
        private bool isOccupied = false;

        private MultiMeterManager(HP34401AServerDevice hpServer) {
            this.m_hpServer = hpServer;
        }

        /// <summary>
        /// Returns null instead of waiting when another handle holds the device, so callers must
        /// check for null and dispose what they get.
        /// </summary>
        internal AllocHandle Allocate() {
            lock ( this ) {
                if ( isOccupied ) {
                    return null;
                }
                else {
                    isOccupied = true;
                    return new AllocHandle(this);
                }
            }
        }

        /// <summary>
        /// A handle already disposed is skipped, so disposing it twice cannot free the device while
        /// a later handle holds it.
        /// </summary>
        private void DeAllocate(AllocHandle handle) {
            if ( handle.isReturned ) {
            }
            else {
                handle.isReturned = true;
                isOccupied = false;
            }
        }

        /// <summary>
        /// Disposable token proving the device is held; a using block releases it on exit.
        /// </summary>
        internal class AllocHandle : IDisposable {

            MultiMeterManager m_owner;
            internal bool isReturned;

            internal AllocHandle(MultiMeterManager owner) {
                m_owner = owner;
            }
            public void Dispose() {
                m_owner.DeAllocate(this);
            }


        }

        /// <summary>
        /// Throws InvalidOperationException once the handle has been disposed, so a released handle
        /// cannot reach the device.
        /// </summary>
        internal HP34401AServerDevice GetDevice(AllocHandle handle) {
            lock ( this ) {
                if ( handle.isReturned ) throw new InvalidOperationException("Handle is disposed");
            }
            return m_hpServer;
        }

        private static readonly object s_staticSyncRoot = new object();
        /// <summary>
        /// Weak references let managers that no caller holds be collected; dead entries are removed
        /// during lookup.
        /// </summary>
        private static List<WeakReference> s_activeManagers = new List<WeakReference>();

        internal static MultiMeterManager FindHPDeviceManager() {
            lock ( s_staticSyncRoot ) {

                // Walks backwards so RemoveAt of a dead entry does not shift entries that are
                // still to be checked.
                for ( int i = s_activeManagers.Count; --i >= 0; ) {
                    WeakReference reference = s_activeManagers[i];
                    MultiMeterManager manager = (MultiMeterManager) reference.Target;
                    if ( manager != null ) {
                        return manager;
                    }
                    else {
                        s_activeManagers.RemoveAt(i);
                    }
                }

                // Nothing active here, look for new ones

                Devices.IServerDevice[] devices = Server.Device.ServerDeviceManager.getDevices();
                // Stops at the first matching device; any later HP34401A devices get no manager
                // here.
                for ( int i = 0; i < devices.Length; i++ ) {
                    if ( devices[i] is HP34401AServerDevice ) {
                        HP34401AServerDevice hpServer = (HP34401AServerDevice) devices[i];
                        MultiMeterManager manager = new MultiMeterManager(hpServer);
                        s_activeManagers.Add(new WeakReference(manager));
                        return manager;
                    }
                }

                // Nothing active, and nothing new to be had
                return null;
            }
        }
    }
}
