/*
 * Keeps a process-wide static registry that maps device interface type ids to capability ids. The
 * RegisterCapability and RegisterCapabilities overloads fill it, and GetCapabilities reads it,
 * gathering capabilities from every registered type whose id matches the requested one under
 * StringUtilities.DotStrMatch. Also holds CrashService, a remotable object whose Crash call makes
 * a thread-pool work item throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
    public static class DeviceCapabilitiesManager {
        /// <summary>
        /// One registry entry: the interface type id as first registered and its capability ids,
        /// kept without duplicates.
        /// </summary>
        class CapabilityEntry {
            internal string m_deviceInterfaceType;
            internal List<DeviceCapabilityId> m_capabilities = new List<DeviceCapabilityId>();
            internal CapabilityEntry(string idDeviceInterfaceType) {
                m_deviceInterfaceType = idDeviceInterfaceType;
            }
        }

        /// <summary>
        /// Keys compare case-insensitively, so ids differing only in letter case share one entry.
        /// </summary>
        static Dictionary<string, CapabilityEntry> capabilityEntries = new Dictionary<string, CapabilityEntry>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterCapability(string idDeviceInterfaceType, DeviceCapabilityId capabilityId, bool mandatory) {
            // DeviceCapabilityId.Empty is rejected; a null type id is not checked here and fails
            // in the dictionary lookup with ArgumentNullException.
            if (capabilityId == DeviceCapabilityId.Empty) {
                throw new ArgumentNullException("capabilityId");
            }
            CapabilityEntry capabilityEntry;
            if (!capabilityEntries.TryGetValue(idDeviceInterfaceType, out capabilityEntry)) {
                capabilityEntry = new CapabilityEntry(idDeviceInterfaceType);
                capabilityEntries[idDeviceInterfaceType] = capabilityEntry;
            }
            // Registering the same capability twice for a type leaves a single copy.
            if (!capabilityEntry.m_capabilities.Contains(capabilityId)) {
                capabilityEntry.m_capabilities.Add(capabilityId);
            }            
        }

        public static void RegisterCapability(string idDeviceInterfaceType, DeviceCapabilityId capabilityId) {
            RegisterCapability(idDeviceInterfaceType, capabilityId, false);
        }

        public static void RegisterCapabilities(string idDeviceInterfaceType, DeviceCapabilityId[] capabilityIds, bool mandatory) {
            // Nulls are checked before anything is stored; elements are then added one by one, so
            // an Empty element part way through throws after the earlier ones are already
            // registered.
            if (idDeviceInterfaceType == null || capabilityIds == null) {
                throw new ArgumentNullException("Argument cannot be null.");
            }
            for (int i = 0; i < capabilityIds.Length; i++) {
                RegisterCapability(idDeviceInterfaceType, capabilityIds[i], mandatory);
            }
        }

        public static void RegisterCapabilities(string idDeviceInterfaceType, DeviceCapabilityId[] capabilityIds) {
            RegisterCapabilities(idDeviceInterfaceType, capabilityIds, false);
        }

        public static DeviceCapabilityCollection GetCapabilities(string idDeviceInterfaceType, bool includeSpecializedCapabilities) {
            Dictionary<DeviceCapabilityId, bool> capabilityDict = new Dictionary<DeviceCapabilityId, bool>();
            foreach (CapabilityEntry capabilityEntry in DeviceCapabilitiesManager.capabilityEntries.Values) {
                // The entry's type id is passed first; with includeSpecializedCapabilities the
                // call is repeated with the arguments swapped, so a match in either direction
                // counts.
                bool match = StringUtilities.DotStrMatch(capabilityEntry.m_deviceInterfaceType, idDeviceInterfaceType);
                if (includeSpecializedCapabilities && !match) {
                    match = StringUtilities.DotStrMatch(idDeviceInterfaceType, capabilityEntry.m_deviceInterfaceType);
                }
                if (match) {
                    foreach(DeviceCapabilityId capabilityId in capabilityEntry.m_capabilities) {
                        // The dictionary serves as a set, so a capability shared by several
                        // matching entries appears once in the result.
                        if (!capabilityDict.ContainsKey(capabilityId)) {
                            capabilityDict[capabilityId]=true;
                        }
                    }
                }
            }
            DeviceCapabilityId[] capabilities = new DeviceCapabilityId[capabilityDict.Count];
            capabilityDict.Keys.CopyTo(capabilities, 0);
            return new DeviceCapabilityCollection(capabilities);
        }
    }

    public class CrashService : MarshalByRefObject {
        public void Crash() {
            // No state is passed, so CrashIt receives null and its ToString call throws
            // NullReferenceException on a pool thread, outside any caller's try block.
            ThreadPool.QueueUserWorkItem(CrashIt);
        }

        void CrashIt(object state) {
            state.ToString();
        }
    }
}
