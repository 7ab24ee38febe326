/*
 * Watches remote device connections and caches identification strings read from multi-calorimeter
 * RPC clients. The constructor registers an RPCSnooper with RemoteDeviceManager, and the snooper
 * routes each connecting client to a handler by its type. A multi-calorimeter client has its
 * serial number resolved as soon as it connects. The static helpers share one caching pattern:
 * look up a key in the client's additional-info store, and otherwise make the RPC read once and
 * store the result under that key. Later calls for the same client and board therefore make no
 * RPC, and serial numbers are parsed from those cached strings.
 */
using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Server.Device;
using TAM3MultiCalorimeterRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.TAM4MultiCalorimeterRPC;
using TAM3MultiCalorimeterSupervisorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.TAM4MultiCalorimeterSupervisorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
        public class MultiCalRPCManager
        {
                private RPCSnooper rpcSnooper;
                private TrackedMonitor syncRoot = new TrackedMonitor();
                private Hashtable rpcs = new Hashtable();

                public MultiCalRPCManager()
                {
                        // The snooper keeps a reference back to this manager so its connect
                        // callbacks can reach the private handlers below.
                        rpcSnooper = new RPCSnooper(this);
                        RemoteDeviceManager.addSubscriber(rpcSnooper);
                }

                internal TrackedMonitor SyncRoot
                {
                        get
                        {
                                return syncRoot;
                        }
                }

                /// <summary>
                /// Board 0 is cached under the plain key "infoStr". The board overload below
                /// delegates here for board 0, so both paths share that one entry.
                /// </summary>
                internal static string GetInfoString(TAM3MultiCalorimeterRPC calorimeterRPC)
                {
                        if (calorimeterRPC.hasAdditionalInfo("infoStr"))
                                return (string)calorimeterRPC.getAdditionalInfo("infoStr");
                        string infoStr = calorimeterRPC.ReadInfo(0);
                        calorimeterRPC.setAdditionalInfo("infoStr", infoStr);
                        return infoStr;
                }

                internal static string GetInfoString(TAM3MultiCalorimeterRPC calorimeterRPC, int board)
                {
                        if (board == 0)
                                return GetInfoString(calorimeterRPC);

                        // Other boards get a suffixed key; for example, board 2 is cached as
                        // "infoStr2".
                        string key = String.Concat("infoStr", board);
                        if (calorimeterRPC.hasAdditionalInfo(key))
                                return (string)calorimeterRPC.getAdditionalInfo(key);
                        string infoStr = calorimeterRPC.ReadInfo(board);
                        calorimeterRPC.setAdditionalInfo(key, infoStr);
                        return infoStr;
                }

                internal static string GetTypeString(TAM3MultiCalorimeterRPC calorimeterRPC, int board)
                {
                        // Type strings are cached per board in the same way, including board 0,
                        // which is stored as "typeStr0" with no special case.
                        string key = String.Concat("typeStr", board);
                        if (calorimeterRPC.hasAdditionalInfo(key))
                                return (string)calorimeterRPC.getAdditionalInfo(key);
                        string typeStr = calorimeterRPC.ReadType(board);
                        calorimeterRPC.setAdditionalInfo(key, typeStr);
                        return typeStr;
                }

                class MultiCalDeviceInfo
                {
                        private int devId;
                        protected int[] sns;

                        protected MultiCalDeviceInfo(int devId, int[] sns)
                        {
                                this.devId = devId;
                                // The array is cloned so later changes to the caller's array do
                                // not alter the stored serial numbers.
                                this.sns = (int[])sns.Clone();
                        }

                        internal int DevId
                        {
                                get
                                {
                                        return devId;
                                }
                        }
                }

                class SixChannelMultiCalDeviceInfo : MultiCalDeviceInfo
                {
                        /// <summary>
                        /// Wraps its single serial number in a one-element array.
                        /// </summary>
                        internal SixChannelMultiCalDeviceInfo(int devId, int sn)
                                : base(devId, new int[] { sn })
                        {
                        }
                }

                class MiniCalDeviceInfo : MultiCalDeviceInfo
                {
                        /// <summary>
                        /// Starts with no serial numbers. SetSNs replaces them later, again storing
                        /// a copy.
                        /// </summary>
                        internal MiniCalDeviceInfo(int devId)
                                : base(devId, new int[0])
                        {
                        }

                        internal void SetSNs(int[] sns)
                        {
                                this.sns = (int[])sns.Clone();
                        }
                }

                /// <summary>
                /// Returns the cached serial first. Otherwise it parses "sn" from the board 0 info
                /// string, defaulting to -1, and caches only positive values. A missing or
                /// non-positive serial yields null and is parsed again from the cached string on
                /// the next call.
                /// </summary>
                internal static int? GetSerialNo(TAM3MultiCalorimeterRPC rpcClient)
                {
                        if (rpcClient.hasAdditionalInfo("sn"))
                                return ((CInteger)rpcClient.getAdditionalInfo("sn")).intValue();

                        string info = GetInfoString(rpcClient);
                        int sn = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.DeviceUtil.parseInfoInt(info, "sn", -1);
                        if (sn > 0)
                        {
                                rpcClient.setAdditionalInfo("sn", new CInteger(sn));
                                return sn;
                        }
                        return null;
                }

                internal static int GetEffectiveSerialNo(TAM3MultiCalorimeterRPC rpcClient)
                {
                        int? sn = GetSerialNo(rpcClient);
                        if (sn != null)
                                return (int)sn;
                        // Without a usable serial, falls back to the client's slot plus one (slot
                        // 0 gives 1), so this never returns null.
                        return rpcClient.getExtensiveRPCInfo().slot + 1;
                }

                internal static string GetInfo(TAM3MultiCalorimeterRPC rpcClient, int indexAD)
                {
                        // The A/D index is zero based while boards are one based: indexAD 0 reads
                        // board 1 and caches it as "info_1". That entry is separate from the
                        // "infoStr1" key that GetInfoString uses for the same board.
                        string key = "info_" + (indexAD + 1);
                        if (rpcClient.hasAdditionalInfo(key))
                                return (string)rpcClient.getAdditionalInfo(key);
                        string info = rpcClient.ReadInfo(indexAD + 1);
                        rpcClient.setAdditionalInfo(key, info);
                        return info;
                }

                internal static int? GetCalorimeterSN(string adInfoStr)
                {
                        // A null string yields null without parsing; otherwise the "snCal" field
                        // is parsed from the supplied text.
                        if (adInfoStr == null)
                                return null;
                        int? sn = DeviceUtil.ParseInfoIntEx(adInfoStr, "snCal").ToNullable();
                        return sn;
                }

                internal static int? GetADSN(string adInfoStr)
                {
                        // Same as GetCalorimeterSN, but parses the "sn" field.
                        if (adInfoStr == null)
                                return null;
                        int? sn = DeviceUtil.ParseInfoIntEx(adInfoStr, "sn").ToNullable();
                        return sn;
                }

                private void MultiCalClientRPCConnected(TAM3MultiCalorimeterRPC multiRPC)
                {
                        // Called for its side effect: resolving the serial fills the client's
                        // info-string and serial caches right when it connects. The returned
                        // number is not needed here.
                        GetEffectiveSerialNo(multiRPC);
                }

                private void MultiCalSupervisorRPCConnector(TAM3MultiCalorimeterSupervisorRPC supervisorRPC)
                {
                        try
                        {
                                int.Parse(supervisorRPC.GetIdDevice());
                        }
                        catch (Exception)
                        {
                        }
                }

                private class RPCSnooper : RPCSubscriberAdapter
                {
                        private MultiCalRPCManager owner;

                        internal RPCSnooper(MultiCalRPCManager owner)
                        {
                                this.owner = owner;
                        }

                        public override void clientConnected(GaltaVan.LabAssistant.Devices.Com.RemoteDeviceComponent client)
                        {
                                // Only RPC clients matter here; other remote components are
                                // ignored.
                                if (!(client is RPCClient))
                                        return;
                                RPCClient rpcClient = (RPCClient)client;

                                // The two type checks are independent, so a client matching both
                                // types would be passed to both handlers.
                                if (rpcClient is TAM3MultiCalorimeterRPC)
                                        owner.MultiCalClientRPCConnected((TAM3MultiCalorimeterRPC)rpcClient);
                                if (rpcClient is TAM3MultiCalorimeterSupervisorRPC)
                                        owner.MultiCalSupervisorRPCConnector((TAM3MultiCalorimeterSupervisorRPC)rpcClient);
                        }
                }
        }
}
