/*
 * Ties a run sequence set to an experiment: it shares the experiment's sync root, asks the
 * experiment whether and how changes may begin, and serializes a reference to it under
 * "experiment". A nested resolver answers operand queries for sequences. It lists the experiment,
 * its device interface groups and its concrete device interfaces, and expands group operands into
 * the matching device interfaces. NotifyDeviceInterfacesChanged raises the resolver's operand
 * version, so holders of an earlier operand list can tell it may be out of date.
 */
using System;
using System.Collections.Generic;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Commands;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;

using GaltaVan.LabAssistant;
using System.Globalization;

using S = GaltaVan.LabAssistant.Experiments.Schema;
using N = GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.Serialization;
using DSV = GaltaVan.DataSets.Value;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
    /// <summary>
    /// Description of ExperimentRunSequenceSet.
    /// </summary>
    public class ExperimentRunSequenceSet : RunSequenceSet
    {
        /// <summary>
        /// Taken from the experiment, so both expose the same SyncRoot object; replaced by a
        /// private object only when deserialization cannot restore the experiment.
        /// </summary>
        private object m_syncRoot;
        private Experiment m_experiment;
        private ExperimentController m_expController;
        private ExperimentOperandsResolver m_operandsResolverProvider;

        internal ExperimentRunSequenceSet(Experiment experiment)
        {
            m_experiment = experiment;
            m_expController = experiment.getController();
            m_syncRoot = experiment.SyncRoot;
        }

        protected internal override object SyncRoot
        {
            get { return m_syncRoot; }
        }

        /// <summary>
        /// Change scopes belong to the experiment, so a set without an experiment cannot start one
        /// and throws.
        /// </summary>
        protected internal override IDisposable BeginChange(bool lockSyncRoot)
        {
            if (m_experiment == null)
                throw new InvalidOperationException();

            return m_experiment.BeginChange(lockSyncRoot);
        }

        /// <summary>
        /// Returns false rather than throwing when no experiment is attached, so callers can test
        /// it before BeginChange.
        /// </summary>
        public override bool CanChange
        {
            get
            {
                if (m_experiment == null)
                    return false;
                return m_experiment.CanChange();
            }
        }

        /// <summary>
        /// Base state is restored first, then the experiment reference and the fields derived from
        /// it. If that throws InvalidOperationException, a fresh object becomes SyncRoot, so
        /// lock(SyncRoot) still has an object to lock.
        /// </summary>
        protected override void InitFromDataSet(DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, SerializableVersion version)
        {
            base.InitFromDataSet(deserializer, data, version);

            GaltaVan.DataSets.DataSet dsData = (GaltaVan.DataSets.DataSet)data;
            try
            {
                m_experiment = deserializer.Deserialize<Experiment>(dsData.getValue("experiment"));
                m_expController = m_experiment.getController();
                m_syncRoot = m_experiment.SyncRoot;
            } 
            catch (InvalidOperationException)
            {
                m_syncRoot = new object();
            }
        }

        /// <summary>
        /// Extends the base data set with the experiment under "experiment", the key
        /// InitFromDataSet reads back.
        /// </summary>
        protected override GaltaVan.DataSets.Value ToDataSet(DataSetSerializer serializer)
        {
            GaltaVan.DataSets.Value ret = base.ToDataSet(serializer);
            GaltaVan.DataSets.DataSet dsRetData = (GaltaVan.DataSets.DataSet)ret;

            dsRetData.addValue(serializer.SerializeObject(m_experiment), "experiment");

            return ret;
        }

        /// <summary>
        /// Keeps the created resolver so NotifyDeviceInterfacesChanged can reach it; notifications
        /// before this runs do nothing.
        /// </summary>
        protected override ISequenceOperandsProvider CreateOperandsProvider()
        {
            m_operandsResolverProvider = new ExperimentOperandsResolver(this);
            return m_operandsResolverProvider;
        }

        /// <summary>
        /// Raises the resolver's operand version while holding SyncRoot.
        /// </summary>
        internal void NotifyDeviceInterfacesChanged()
        {
            lock (SyncRoot)
            {
                if (m_operandsResolverProvider != null)
                    m_operandsResolverProvider.NotifyOperandsChanged();
            }
            
        }

        /// <summary>
        /// Acts as both operand provider and device interface resolver. It copies the owner's
        /// experiment and controller when constructed and keeps them even if the owner's fields are
        /// reassigned later.
        /// </summary>
        private class ExperimentOperandsResolver : ServerSponsoredMbrObject, ISequenceOperandsProvider, IDeviceInterfaceResolver
        {
            private ExperimentRunSequenceSet m_owner;
            private Experiment m_experiment;
            private ExperimentController m_expController;
            private int m_operandsVersion = 0;

            public ExperimentOperandsResolver(ExperimentRunSequenceSet owner)
            {
                if (owner == null)
                    throw new ArgumentNullException("owner");
                m_owner = owner;
                m_experiment = m_owner.m_experiment;
                m_expController = m_owner.m_expController;
            }

            #region ISequenceOperandsProvider Members

            /// <summary>
            /// Only IDeviceInterfaceResolver is supported; any other type, or null, yields null.
            /// </summary>
            public IOperandsResolver GetResolver(Type resolverType)
            {
                if (resolverType != null && resolverType.Equals(typeof(IDeviceInterfaceResolver)))
                    return this;
                return null;
            }

            #endregion

            #region IDeviceInterfaceResolver Members


            /// <summary>
            /// Concrete operands pass through unchanged, abstract operands expand to every device
            /// interface entry their selector matches in the experiment, and operands of neither
            /// kind are skipped. For example, [concrete X, group G matching A and B] gives [X, A,
            /// B]. A group with no match is an error unless allowEmptyOperands is set. Errors from
            /// all operands are gathered and thrown together as one RunSequenceException after the
            /// loop.
            /// </summary>
            public DeviceInterface[] ResolveDeviceInterfaces(DeviceInterfaceOperand[] sequenceEntries, bool allowEmptyOperands)
            {
                ValidationErrors errors = new ValidationErrors();

                List<DeviceInterface> ret = new List<DeviceInterface>();
                foreach (DeviceInterfaceOperand operand in sequenceEntries)
                {
                    ConcreteDeviceInterfaceOperand cdevOperand = operand as ConcreteDeviceInterfaceOperand;
                    if (cdevOperand != null)
                    {
                        ret.Add(cdevOperand.DeviceInterface);
                    }
                    else
                    {
                        AbstractDeviceInterfaceOperand adevOperand = operand as AbstractDeviceInterfaceOperand;
                        if (adevOperand != null)
                        {
                            
                            Experiment.DeviceInterfaceEntry[] expEntries =
                                m_experiment.GetDeviceInterfaceEntries(adevOperand.IdDevInterfacesSelector);
                            if (expEntries.Length > 0)
                            {
                                foreach (Experiment.DeviceInterfaceEntry expEntry in expEntries)
                                {
                                    ret.Add(expEntry.DeviceInterface);
                                }
                            }
                            else
                            {
                                if (!allowEmptyOperands)
                                {
                                    errors.AddError(adevOperand.IdDevInterfacesSelector, string.Format(CultureInfo.CurrentCulture,
                                        "Failed to resolve '{0}'.", adevOperand.FullName));
                                }
                            }
                        }
                    }
                }
                if (errors.HasAnyError)
                {
                    throw new RunSequenceException(new SerializedValidationErrors(errors));
                }
                return ret.ToArray();
            }
            

            /// <summary>
            /// Checks only abstract operands and reports unresolvable selectors in the returned
            /// errors instead of throwing; concrete operands are not checked.
            /// </summary>
            public ValidationErrors ValidateDeviceInterfaces(DeviceInterfaceOperand[] sequenceEntries)
            {
                ValidationErrors errors = new ValidationErrors();
                foreach (DeviceInterfaceOperand operand in sequenceEntries)
                {
                    AbstractDeviceInterfaceOperand adevOperand = operand as AbstractDeviceInterfaceOperand;
                    if (adevOperand != null)
                    {

                        Experiment.DeviceInterfaceEntry[] expEntries =
                            m_experiment.GetDeviceInterfaceEntries(adevOperand.IdDevInterfacesSelector);
                        if (expEntries.Length == 0)
                        {
                            errors.AddError(adevOperand.IdDevInterfacesSelector, string.Format(CultureInfo.CurrentCulture,
                                         "Failed to resolve '{0}'.", adevOperand.FullName));
                        }
                    }
                }
                return errors;
            }
            

            #endregion

            #region IOperandsResolver Members

            /// <summary>
            /// Returns an empty array without a controller. Otherwise the list starts with the
            /// experiment operand, then has one abstract operand per controller group, then one
            /// concrete operand per device interface entry of the experiment. Wizard groups are
            /// described as "&lt;description&gt; (wizard)".
            /// </summary>
            public IRunSequenceOperand[] GetAvailableOperands()
            {
                if (m_expController == null)
                    return new IRunSequenceOperand[0];

                List<IRunSequenceOperand> ret = new List<IRunSequenceOperand>();
                ret.Add(new ExperimentSequenceOperand(m_experiment));

                N.DeviceInterfaceGroup[] expGroups = m_expController.GetDeviceInterfaceGroups();
                foreach (N.DeviceInterfaceGroup group in expGroups)
                {
                    string groupDescription = group.Description;
                    if (group.GroupType == N.DeviceInterfaceGroupType.Wizard)
                    {
                        groupDescription = String.Format(CultureInfo.CurrentCulture,
                            "{0} (wizard)", groupDescription);
                    }
                    ret.Add(new AbstractDeviceInterfaceOperand(group.GroupKey, groupDescription, group.InterfaceTypeId));
                }
                
                Experiment.DeviceInterfaceEntry[] entries = m_experiment.GetDeviceInterfaceEntries();
                foreach (Experiment.DeviceInterfaceEntry entry in entries)
                {
                    ret.Add(new ConcreteDeviceInterfaceOperand(entry.DeviceInterface));
                }
                return ret.ToArray();
            }

            /// <summary>
            /// Starts at 0 and is raised by one on each NotifyOperandsChanged. A changed value
            /// tells a caller that operands it obtained earlier may be out of date.
            /// </summary>
            public int OperandsVersion
            {
                get { return m_operandsVersion; }
            }

            internal void NotifyOperandsChanged()
            {
                ++m_operandsVersion;
            }

            #endregion
        }
    }
}
