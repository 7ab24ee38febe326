/*
 * Exposes one stirrer of a Lund pump, chosen by a zero-based index, as a stirrer-control
 * interface. Rate changes are forwarded to the pump along with that index. The name and short name
 * combine the pump's values with the index shown one-based, while the identifier keeps it
 * zero-based. Whether the pump has stirrers is read once at construction and decides both the
 * capabilities and MaxRate. The pump id and index are saved as recreation data so the interface
 * can be rebuilt.
 */
using System;
using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    class LundPumpStirrerInterface : DeviceInterface, IStirrerInterface
    {
        private readonly LundPumpDevice m_device;
        private readonly int m_indexStirrer;
        /// <summary>
        /// Cached from the device at construction, so Capabilities and MaxRate do not see any later
        /// change on the device.
        /// </summary>
        private readonly bool m_hasStirrers;

        private string m_idDevice;
        private string m_name;
        private string m_shortName;
        private readonly static DeviceCapabilityCollection EmptyCapabilities = new DeviceCapabilityCollection(new DeviceCapabilityId[0]);
        private readonly static DeviceCapabilityCollection DefaultCapabilities = new DeviceCapabilityCollection(
                    new DeviceCapabilityId[] {
                    PumpCapabilityIds.ControlStirrer});

        public LundPumpStirrerInterface(Security.ServerConnection connection, LundPumpDevice device, int indexStirrer)
            : base(connection)
        {
            m_device = device;
            m_indexStirrer = indexStirrer;
            m_hasStirrers = device.HasStirrers;
            Init();
        }

        /// <summary>
        /// Reads the DataSet written by GetRecreationDataImpl, which holds the idDevice and
        /// indexStirrer entries.
        /// </summary>
        public LundPumpStirrerInterface(Security.ServerConnection connection, DeviceManager deviceManager, Value recreationDataValue)
            : base(connection)
        {
            DataSet recreationData = (DataSet)recreationDataValue;
            string idDevice = recreationData.getString("idDevice");
            m_device = (LundPumpDevice)deviceManager.GetDeviceWithId(idDevice);
            m_indexStirrer = recreationData.getRawInteger("indexStirrer");
            // The null guard lets this assignment run before the DeviceNotFoundException check
            // below without dereferencing a missing device.
            m_hasStirrers = m_device != null && m_device.HasStirrers;

            if (m_device == null)
                throw new DeviceNotFoundException(idDevice);

            Init();
        }
        private void Init()
        {
        }

        public override string getTypeIdentifier()
        {
            return "stirrer.lund";
        }

        public override string Name
        {
            get
            {
                // Built once and cached. The resource format gets the device name and the
                // one-based stirrer number, so index 0 shows as 1.
                if (m_name == null)
                {
                    string deviceAndStirrerFormat = LabAssistantResources.GetDefaultString("lundPump_deviceAndStirrer#");
                    m_name = String.Format(deviceAndStirrerFormat, m_device.Name, "" + (m_indexStirrer + 1));
                }
                return m_name;
            }
        }
        public override string ShortName
        {
            get
            {
                if (m_shortName == null)
                {
                    string deviceShortName = m_device.ShortName;
                    // A non-empty device short name is combined with a fixed English suffix, so
                    // index 1 gives ",Stirrer 2". Otherwise a localized format with only the
                    // number is used.
                    if (deviceShortName != null && deviceShortName.Length > 0)
                    {
                        m_shortName = deviceShortName + ",Stirrer " + (m_indexStirrer + 1);
                    }
                    else
                    {
                        string stirrerFormat = LabAssistantResources.GetDefaultString("lundPump_stirrer#");
                        m_shortName = String.Format(stirrerFormat, "" + (m_indexStirrer + 1));
                    }
                }
                return m_shortName;
            }
        }

        /// <summary>
        /// The identifier keeps the zero-based index, so device id P with index 0 gives P-0, which
        /// keeps the stirrers of one pump apart.
        /// </summary>
        public override string getIdentifier()
        {
            if (m_idDevice == null)
                m_idDevice = m_device.IdDevice;

            return m_idDevice + "-" + m_indexStirrer;
        }

        public override Device[] getDevices()
        {
            return new Device[] { m_device };
        }

        public int IndexStirrer { get { return m_indexStirrer; } }

        /// <summary>
        /// Decides from the device's current stirrer flag, whereas the instance property uses the
        /// value cached at construction.
        /// </summary>
        internal static DeviceCapabilityCollection GetCapabilities(LundPumpDevice device)
        {
            if (device.HasStirrers)
                return DefaultCapabilities;
            return EmptyCapabilities;
        }
        public override DeviceCapabilityCollection Capabilities
        {
            get
            {
                if (m_hasStirrers)
                    return DefaultCapabilities;
                return EmptyCapabilities;
            }
        }

        /// <summary>
        /// Two stirrer interfaces match only when they have the same pump and the same index.
        /// </summary>
        public override bool IsSameInterface(DeviceInterface other)
        {
            if (other.GetType() == typeof(LundPumpStirrerInterface))
            {
                LundPumpStirrerInterface op = (LundPumpStirrerInterface)other;
                return op.m_device == m_device && op.m_indexStirrer == m_indexStirrer;
            }
            else
                return false;
        }

        /// <summary>
        /// This interface serves no values or histories, so these members return null or an empty
        /// list.
        /// </summary>
        public override Value getValue(string name)
        {
            return null;
        }

        public override Value getHistory(string name)
        {
            return null;
        }

        public override string getLocalizedHistoryName(string key)
        {
            return null;
        }
        public override string GetHistoryHeritage(string key)
        {
            return null;
        }
        public override string[] getInterestingHistories()
        {
            return new string[0];
        }

        public override string[] getHistories()
        {
            return getInterestingHistories();
        }

        #region IStirrerInterface Members
        /// <summary>
        /// Null when the pump has no stirrers; otherwise the device's approximate maximum rate.
        /// </summary>
        public double? MaxRate
        {
            get
            {
                if (!m_hasStirrers)
                    return null;
                return m_device.ApproxMaxStirrerRate;
            }
        }

        public void SetStirrerRate(double rate)
        {
            m_device.SetStirrerRate(m_indexStirrer, rate);
        }
        #endregion

        #region RecreationData
        protected override Value GetRecreationDataImpl()
        {
            DataSet valueSet = new DataSet();
            valueSet.setString("idDevice", m_device.IdDevice);
            valueSet.setInteger("indexStirrer", m_indexStirrer);
            return valueSet;
        }
        #endregion
    }
}
