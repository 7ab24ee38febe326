/*
 * Server-side model of the 3814 peristaltic flow unit. It defines the peristaltic entries in the
 * persistent and volatile datasets and turns them into commands for the IPeristalticUnit.
 * TransmitMode is the central step. With manual override on, it sets the alitea inhibit and sends
 * the three fixed outputs. Otherwise it sends the dry, saturated and optional reference alitea
 * configuration, followed by either a reference ratio or an explicit reference flow. The
 * ReferenceRatio and ExplicitReferenceFlow setters store their value, select the matching
 * reference mode and transmit at once. Percentages and flows become voltages by scaling against
 * NormVoltage.
 */
using System;
using GaltaVan.LabAssistant.TdmController.Implementations.RenbenexTAM.ProtocolListeners;
using GaltaVan.LabAssistant.DataSets.Serializable;
using GaltaVan.LabAssistant.Security;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.DataSets.Serializable.RenbenexTAM;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
    //*************************** PeristalticServerDevice ************************* 
    public class PeristalticServerDevice : FlowServerDevice
    {
        //========== FIELD ================================
        private const int DefaultIndexAliteaDry = 0;
        private const int DefaultIndexAliteaSaturated = 1;
        private const int DefaultIndexAliteaReference = 2;

        //========== CTOR ============================
        internal PeristalticServerDevice(IPeristalticUnit unit)
            : base(unit)
        {
            Start();
        }

        private IPeristalticUnit PeristalticUnit
        {
            get { return (IPeristalticUnit)unit; }
        }

        //========== Overrides ====================

        internal override FlowDeviceImpl CreateDeviceImpl()
        {
            return new PeristalticDeviceImpl(this);
        }

        //========== PROPERTIES ================================

        protected override string GetGenericName(String hostName)
        {
            // With ModuleNumber 2 and host name h this yields "3814 Flow Mix Calorimeter (#2) at
            // h".
            return "3814 Flow Mix Calorimeter (#" + unit.ModuleNumber + ") at " + hostName;
        }

        protected override double DefaultNormMassFlow
        {
            // Evaluates to 0.2 / 3600, about 5.56e-5.
            get { return ((1.0 / 1000.0) * 200) / 3600; }
        }

        protected override double NormVoltage
        {
            get
            {
                // Full-scale voltage used by PercentToVoltage and by the explicit reference flow
                // conversion.
                return 10;
            }
        }

        //========== Methods ====================
        protected override void InitDataSet()
        {
            try
            {

                // The base entries are created first, and the peristaltic entries are added beside
                // them.
                base.InitDataSet();
                //PERSISTENT
                DataSet peristaltic = DataSetUtil.addDataSet(PersistentData, "publicData.mode");
                // The defaults select reference mode with dry 0, saturated 1 and reference 2, and
                // a ratio of 1. The explicit reference flow defaults to 0.1 / 3600 l/s, which the
                // ExplicitReferenceFlow message would show as 100 ml/h.
                DataSetUtil.addBooleanValue(peristaltic, "useReference", true);
                DataSetUtil.addIntegerValue(peristaltic, "indexAliteaReference", DefaultIndexAliteaReference);
                DataSetUtil.addIntegerValue(peristaltic, "indexAliteaDry", DefaultIndexAliteaDry);
                DataSetUtil.addIntegerValue(peristaltic, "indexAliteaSaturated", DefaultIndexAliteaSaturated);
                DataSetUtil.addFloatValue(peristaltic, "referenceRatio", 1);
                DataSetUtil.addFloatValue(PersistentData.getDataSet("publicData"), "explicitReferenceMassFlow", (0.1 / 60.0 / 60.0), "l/s");

                //VOLATILE
                DataSet manualOverride = DataSetUtil.addDataSet(VolatileData, "publicData.manualOverride");
                // Manual override starts disabled with all three outputs at 100 %; the top-level
                // inhibit flag starts false.
                DataSetUtil.addBooleanValue(manualOverride, "enabled", false);
                DataSetUtil.addFloatValue(manualOverride, "output1", 100);
                DataSetUtil.addFloatValue(manualOverride, "output2", 100);
                DataSetUtil.addFloatValue(manualOverride, "output3", 100);
                DataSetUtil.addBooleanValue(VolatileData, "inhibit", false);
            }
            catch (DataSetException ex)
            {
                Unexpected.exception(ex);
            }
        }

        private void TransmitReferenceSetting()
        {
            // While manual override is on, the outputs come from TransmitManualOverrides, so no
            // reference setting is sent.
            bool manualOverride = VolatileData.getRawBoolean("publicData.manualOverride.enabled");
            if (manualOverride)
            {
                return;
            }
            DataSet peristaltic = PersistentData.getDataSet("publicData.mode");
            bool useReferenceAlitea = peristaltic.getRawBoolean("useReference");
            if (useReferenceAlitea)
            {

                double referenceRatio = peristaltic.getRawFloat("referenceRatio");
                PeristalticUnit.SetReferenceAliteaRatio(referenceRatio);
            }
            else
            {
                int indexAliteaReference = peristaltic.getRawInteger("indexAliteaReference");
                // A negative index, as stored when PickReference finds no spare alitea, means no
                // explicit reference flow is sent.
                if (indexAliteaReference >= 0)
                {
                    double explicitReferenceFlow = PersistentData.getRawFloat("publicData.explicitReferenceMassFlow");
                    double normMassFlow = PersistentData.getRawFloat("publicData.normMassFlow");
                    double normVoltage = NormVoltage;
                    // Scales the flow linearly against the norm. An explicit flow of 0.1/3600 over
                    // a norm of 0.2/3600 gives 0.5 × 10 = 5.
                    double voltage = explicitReferenceFlow * normVoltage / normMassFlow;
                    PeristalticUnit.SetExplicitAliteaFlow(indexAliteaReference, voltage);
                }
            }
        }

        private double PercentToVoltage(double percent)
        {
            // 50 % of the norm voltage of 10 gives 5.
            return percent * NormVoltage / 100.0;
        }

        internal void TransmitManualOverrides()
        {
            DataSet manualOverride = VolatileData.getDataSet("publicData.manualOverride");
            bool enabled = manualOverride.getRawBoolean("enabled");
            if (enabled)
            {
                double output1 = PercentToVoltage(manualOverride.getRawFloat("output1"));
                double output2 = PercentToVoltage(manualOverride.getRawFloat("output2"));
                double output3 = PercentToVoltage(manualOverride.getRawFloat("output3"));
                // The inhibit flag overrides the stored percentages and sends 0 on all three
                // channels, while the stored outputs stay as they are.
                if (VolatileData.getRawBoolean("inhibit"))
                {
                    output1 = output2 = output3 = 0;
                }
                PeristalticUnit.SetExplicitAliteaFlow(0, output1);
                PeristalticUnit.SetExplicitAliteaFlow(1, output2);
                PeristalticUnit.SetExplicitAliteaFlow(2, output3);
            }
        }

        protected override void TransmitMode()
        {
            bool manualOverride = VolatileData.getRawBoolean("publicData.manualOverride.enabled");
            PeristalticRPCUnit prpcu = PeristalticUnit as PeristalticRPCUnit;
            if (manualOverride)
            {
                if (prpcu != null)
                {
                    // SetAliteaInhibit exists only on PeristalticRPCUnit, so other
                    // IPeristalticUnit implementations skip this step.
                    prpcu.SetAliteaInhibit(-1, true);
                }
                // The alitea config is sent as -1, -1 before the manual outputs are written.
                PeristalticUnit.SetAliteaConfig(-1, -1);
                TransmitManualOverrides();
            }
            else
            {
                if (prpcu != null)
                {
                    bool inhibit = VolatileData.getRawBoolean("inhibit");
                    // Outside manual override, the RPC unit receives the stored inhibit flag
                    // instead of true.
                    prpcu.SetAliteaInhibit(-1, inhibit);
                }
                DataSet peristaltic = PersistentData.getDataSet("publicData.mode");
                bool useReferenceAlitea = peristaltic.getRawBoolean("useReference");
                int indexAliteaDry = peristaltic.getRawInteger("indexAliteaDry");
                int indexAliteaSaturated = peristaltic.getRawInteger("indexAliteaSaturated");
                if (useReferenceAlitea)
                {

                    int indexAliteaReference = peristaltic.getRawInteger("indexAliteaReference");
                    PeristalticUnit.SetReferencedAliteaConfig(indexAliteaDry, indexAliteaSaturated, indexAliteaReference);
                }
                else
                {
                    PeristalticUnit.SetAliteaConfig(indexAliteaDry, indexAliteaSaturated);
                }


                // Sent after the alitea configuration; useReference decides between the ratio and
                // the explicit flow.
                TransmitReferenceSetting();
            }
        }

        protected override void TransmitInitialData()
        {
            base.TransmitInitialData();
        }

        protected override String getProductNameShort()
        {
            return "Peristaltic3814";
        }

        internal double ReferenceRatio
        {
            get
            {
                DataSet peristaltic = PersistentData.getDataSet("publicData.mode");
                return peristaltic.getRawFloat("referenceRatio");
            }
            set
            {
                // A negative value throws before the try, so it reaches the caller instead of
                // ActionFailure; zero is accepted.
                if (value < 0)
                {
                    throw new ArgumentException("Ratio must be positive");
                }
                try
                {
                    DataSet peristaltic = PersistentData.getDataSet("publicData.mode");
                    peristaltic.setFloat("referenceRatio", value);
                    // Writing a ratio also switches to reference mode and retransmits the mode at
                    // once.
                    peristaltic.setBoolean("useReference", true);
                    TransmitMode();

                    ActionSuccess(String.Format("Set alitea reference ratio to {0}",
                                value));
                }
                catch (Exception ex)
                {
                    ActionFailure(String.Format("Failed to set alitea reference ratio to {0}",
                                value), ex);
                }
            }
        }

        internal double ExplicitReferenceFlow
        {
            get
            {
                return PersistentData.getRawFloat("publicData.explicitReferenceMassFlow");
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Ratio must be positive");
                }
                try
                {
                    PersistentData.setFloat("publicData.explicitReferenceMassFlow", value);
                    DataSet peristaltic = PersistentData.getDataSet("publicData.mode");
                    // Storing an explicit flow switches to non-reference mode. The flow is then
                    // sent only if a non-negative reference index is stored.
                    peristaltic.setBoolean("useReference", false);
                    TransmitMode();

                    // The message converts l/s to ml/h by multiplying by 3600 and dividing by
                    // 0.001, so 0.1/3600 shows as 100.
                    ActionSuccess(String.Format("Set alitea reference flow to {0} ml/h",
                                (value * (60.0 * 60.0)) /0.001));
                }
                catch (Exception ex)
                {
                    ActionFailure(String.Format("Failed to set alitea reference flow to {0} ml/h",
                                (value * (60.0 * 60.0)) /0.001), ex);
                }
            }
        }

    }
}
