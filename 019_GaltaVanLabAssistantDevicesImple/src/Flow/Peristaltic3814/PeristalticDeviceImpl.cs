/*
 * Client-facing side of the peristaltic flow device. Every operation first makes a permission
 * demand. It then edits settings in the device's FlowData datasets and asks the
 * PeristalticServerDevice to send them on. Mode changes are written under
 * "persistentData.publicData.mode" and followed by InternalTransmitMode. Manual override outputs
 * live under "volatileData.publicData.manualOverride" and are sent with TransmitManualOverrides.
 * Failures inside an operation go to ActionFailure and successes to ActionSuccess, so callers see
 * exceptions from the demands placed before each try but not from the steps inside it. The
 * reference ratio and explicit reference flow are handed to the server device whole.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets.Serializable.RenbenexTAM;
using GaltaVan.LabAssistant.DataSets.Serializable;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Security.Serializable;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
    //*************************** PeristalticDeviceImpl ************************* 
    internal class PeristalticDeviceImpl : FlowDeviceImpl, IPeristalticDevice
    {
        //========== FIELD ================================
        private PeristalticServerDevice serverDevice;
        private IPeristalticUnit unit;

        private PeristalticServerDevice ServerDevice
        {
            get { return serverDevice; }
        }

        //========== CTOR ============================
        internal PeristalticDeviceImpl(PeristalticServerDevice serverDevice)
            : base(serverDevice)
        {
            this.serverDevice = serverDevice;
            unit = (IPeristalticUnit)serverDevice.unit;
        }

        //========== PROPERTIES ================================

        public override string IdDeviceType
        {
            get { return "Peristaltic3814"; }
        }

        //========== METHOD =====================
        // Retrieves the information needed by the client to identify the device.

        public override SerializableValue GetDeviceInformation()
        {
            // Builds a fresh dataset on each call and labels it with the peristaltic device-info
            // heritage chain.
            DataSet dataset = new GaltaVan.DataSets.DataSet();
            dataset.Heritage = new GaltaVan.DataSets.Heritage("PeristalticInfo:RenbenexTAM3DeviceInfo:DeviceInfo");
            dataset.setString("idDevice", "Device id", this.IdDevice);

            AcoId acoId = GetDeviceAcoId(null);
            dataset.setString("acoId", acoId.ToGuid().ToString());

            IFlowUnit flowUnit = serverDevice.unit;
            // Version is formatted as lowercase hexadecimal, so 255 becomes "ff"; the module
            // number is stored as a plain integer.
            dataset.setString("promVer", "PROM version", flowUnit.Version.ToString("x"));
            dataset.setInteger("moduleNumber", "Module number", flowUnit.ModuleNumber);

            return new SerializableValue(dataset, false);
        }

        //=============================================================
        //============= Interface Methods ==========================
        //=============================================================

        #region IPeristalticDevice Members

        public void SetReferencedAliteaConfig(int indexAliteaDry, int indexAliteaSaturated, int indexAliteaReference)
        {
            // The demand sits outside the try, so a refused permission reaches the caller instead
            // of being reported through ActionFailure.
            DemandChangeSettings();

            try
            {
                DataSet modeSettings = FlowData.getDataSet("persistentData.publicData.mode");
                // All four mode values are written under one write lock so they change together.
                // Transmission happens only after the using block has released the lock.
                using (modeSettings.Lock(LockType.WRITE))
                {
                    modeSettings.setBoolean("useReference", true);
                    modeSettings.setInteger("indexAliteaDry", indexAliteaDry);
                    modeSettings.setInteger("indexAliteaSaturated", indexAliteaSaturated);
                    modeSettings.setInteger("indexAliteaReference", indexAliteaReference);
                }

                // Resends the mode from the stored settings rather than from these arguments
                // directly.
                serverDevice.InternalTransmitMode();
                ServerDevice.ActionSuccess(String.Format("Peristaltic config was set to indexDryAlitea: {0}, indexSaturatedAlitea: {1}, indexReferenceAlitea: {2}",
                    indexAliteaDry, indexAliteaSaturated, indexAliteaReference));
            }
            catch (Exception e)
            {
                ServerDevice.ActionFailure(String.Format("Failed to set peristaltic config to indexDryAlitea: {0}, indexSaturatedAlitea: {1}, indexReferenceAlitea: {2}",
                    indexAliteaDry, indexAliteaSaturated, indexAliteaReference), e);
            }
        }

        /// <summary>
        /// Returns the one index in {0,1,2} not used by the two given ones, or -1 when there is
        /// none. Since 0+1+2 = 3, the missing index is 3 minus the other two: (0,1) gives 2 and
        /// (2,0) gives 1. Sums out of range are rejected by the range check, such as (2,2) giving
        /// -1 or (0,0) giving 3. A result equal to an input, such as (1,1) giving 1, is rejected by
        /// the equality check.
        /// </summary>
        private int PickReference(int indexAlitea1, int indexAlitea2)
        {
            int index = 3-indexAlitea1 - indexAlitea2;
            if(index<0||index>2)
            {
                return -1;
            }
            if(index==indexAlitea1||index==indexAlitea2)
            {
                return -1;
            }
            return index;
        }

        public void SetAliteaConfig(int indexAliteaDry, int indexAliteaSaturated)
        {
            DemandChangeSettings();

            try
            {
                DataSet modeSettings = FlowData.getDataSet("persistentData.publicData.mode");
                int indexAliteaReference;
                using (modeSettings.Lock(LockType.WRITE))
                {

                    modeSettings.setBoolean("useReference", false);
                    modeSettings.setInteger("indexAliteaDry", indexAliteaDry);
                    modeSettings.setInteger("indexAliteaSaturated", indexAliteaSaturated);
                    // The spare index is stored even without a reference alitea. A -1 here makes
                    // the server's TransmitReferenceSetting skip the explicit reference flow.
                    indexAliteaReference=PickReference(indexAliteaDry, indexAliteaSaturated);
                    modeSettings.setInteger("indexAliteaReference", indexAliteaReference);
                }

                serverDevice.InternalTransmitMode();
                ServerDevice.ActionSuccess(String.Format("Peristaltic config was set to indexDryAlitea: {0}, indexSaturatedAlitea: {1}",
                    indexAliteaDry, indexAliteaSaturated));
            }
            catch (Exception e)
            {
                ServerDevice.ActionFailure(String.Format("Failed to set peristaltic config to indexDryAlitea: {0}, indexSaturatedAlitea: {1}",
                    indexAliteaDry, indexAliteaSaturated), e);
            }
        }

        /// <summary>
        /// Reading needs only view permission and writing needs change-settings permission. The
        /// server device stores the ratio, switches to reference mode and reports the outcome.
        /// </summary>
        public double AliteaReferenceRatio
        {
            get
            {
                DemandViewDevice();

                return ServerDevice.ReferenceRatio;
            }
            set
            {
                DemandChangeSettings();
                ServerDevice.ReferenceRatio = value;
            }
        }

        /// <summary>
        /// Setting this moves the server device out of reference mode, the mirror image of
        /// AliteaReferenceRatio, which moves it in.
        /// </summary>
        public double ExplicitReferenceFlow
        {
            get
            {
                DemandViewDevice();

                return ServerDevice.ExplicitReferenceFlow;
            }
            set
            {
                DemandChangeSettings();

                ServerDevice.ExplicitReferenceFlow = value;
            }
        }

        public bool EnableManualOverride
        {
            get
            {
                DemandViewDevice();
                // Reads the enabled flag from the same volatile manual-override dataset that the
                // SetManualOverrideOutput methods write.
                DataSet manualOverride = FlowData.getDataSet("volatileData.publicData.manualOverride");
                return manualOverride.getRawBoolean("enabled");
            }
            set
            {
                DemandChangeSettings();
                try
                {
                    DataSet manualOverride = FlowData.getDataSet("volatileData.publicData.manualOverride");
                    manualOverride.setBoolean("enabled", value);

                    // Turning the override on or off resends the whole mode through
                    // InternalTransmitMode rather than only the outputs.
                    serverDevice.InternalTransmitMode();
                    ServerDevice.ActionSuccess(String.Format("Set manual override to {0}",
                        value));
                }
                catch (Exception e)
                {
                    ServerDevice.ActionFailure(String.Format("Failed to set manual override to {0}",
                        value), e);
                }
            }
        }

        public void SetManualOverrideOutput(int index, double percentOutput)
        {
            DemandChangeSettings();
            try
            {
                // These validation errors are thrown inside the try, so they end up in
                // ActionFailure and never reach the caller.
                if (index < 0 || index > 2)
                {
                    throw new ArgumentException("Index must be in [0,2]");
                }
                if (percentOutput < 0 || percentOutput > 100)
                {
                    throw new ArgumentException("Percent must be in [0,100]");
                }
                DataSet manualOverride = FlowData.getDataSet("volatileData.publicData.manualOverride");
                // Index 0 maps to "output1" and index 2 to "output3". The value is stored even
                // while the override is disabled, but TransmitManualOverrides sends outputs only
                // while it is enabled.
                manualOverride.setFloat("output" + (index + 1), percentOutput);
                serverDevice.TransmitManualOverrides();
                ServerDevice.ActionSuccess(String.Format("Set manual override output #{0} to {1}",
                            index + 1,
                    percentOutput));
            }
            catch (Exception e)
            {
                ServerDevice.ActionFailure(String.Format("Failed to set manual override output #{0} to {1}",
                            index + 1,
                    percentOutput), e);
            }
        }

        public void SetManualOverrideOutputs(double percentOutput1, double percentOutput2, double percentOutput3)
        {
            DemandChangeSettings();
            try
            {
                // One percentage out of range rejects all three, leaving every stored output
                // unchanged.
                if (percentOutput1 < 0 || percentOutput1 > 100 ||
                    percentOutput2 < 0 || percentOutput2 > 100 ||
                    percentOutput3 < 0 || percentOutput3 > 100)
                {
                    throw new ArgumentException("Percent must be in [0,100]");
                }
                DataSet manualOverride = FlowData.getDataSet("volatileData.publicData.manualOverride");
                manualOverride.setFloat("output1", percentOutput1);
                manualOverride.setFloat("output2", percentOutput2);
                manualOverride.setFloat("output3", percentOutput3);

                // Sends all three outputs in one pass; the server converts each percentage to a
                // voltage.
                serverDevice.TransmitManualOverrides();
                ServerDevice.ActionSuccess(String.Format("Set manual override outputs to {0}, {1} and {2}",
                    percentOutput1,
                    percentOutput2,
                    percentOutput3));
            }
            catch (Exception e)
            {
                ServerDevice.ActionFailure(String.Format("Failed to set manual override outputs to {0}, {1} and {2}",
                    percentOutput1,
                    percentOutput2,
                    percentOutput3), e);
            }

        }

        #endregion
    }
}
