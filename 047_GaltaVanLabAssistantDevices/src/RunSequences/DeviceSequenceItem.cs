/*
 * Serves as the abstract base for sequence items whose operands are a fixed array of device
 * interface operands. The main constructor copies the caller's array and wraps it in a read-only
 * view returned by Operands. The copy constructor shares the other item's array and view.
 * Resolution and validation get an IDeviceInterfaceResolver from the provider and pass it the
 * entries. ToDataSet and InitFromDataSet write the array as a vector under "devInterfaceEntries"
 * and rebuild it, re-creating the view.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Diagnostics;
using GaltaVan.Serialization;
using GaltaVan.DataSets;
using System.Collections.ObjectModel;
using System.Globalization;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    /// <summary>
    /// Abstract base class used to express a device function used in a sequence.
    /// </summary>
    [Serializable()]
    public abstract class DeviceSequenceItem : RunSequenceItem
    {
        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DeviceSequenceItem));

        /// <summary>
        /// Callers never get this array directly; GetDeviceEntriesEntries hands out a clone.
        /// </summary>
        DeviceInterfaceOperand[] devInterfaceEntries;
        /// <summary>
        /// ReadOnlyCollection wraps the array without copying it, so whenever the array is replaced
        /// this view must be rebuilt to match.
        /// </summary>
        ReadOnlyCollection<IRunSequenceOperand> m_operands;
        /// <summary>
        /// Creates a new instance of the DeviceSequenceItem class.
        /// </summary>
        protected DeviceSequenceItem(SequenceItemId identifier, DeviceInterfaceOperand[] devInterfaceEntries)
            : base(identifier, Guid.NewGuid())
        {
            if (devInterfaceEntries == null)
                throw new ArgumentNullException("deviceInterfaceOperands");
            
            // The copy keeps later changes to the caller's array out of this item. The clone is
            // shallow, so the operand objects themselves are shared.
            this.devInterfaceEntries = (DeviceInterfaceOperand[])devInterfaceEntries.Clone();
            m_operands = new ReadOnlyCollection<IRunSequenceOperand>(this.devInterfaceEntries);
        }

        protected DeviceSequenceItem(DeviceSequenceItem other, bool createNewInstanceId)
            : base(other, createNewInstanceId)
        {
            // The copy shares both the array and the view. No code here writes into the array;
            // InitFromDataSet only replaces it with a new one.
            devInterfaceEntries = other.devInterfaceEntries;
            m_operands = other.m_operands;
        }

        #region Device access methods

        void AssertNotProxies()
        {
        }

        #endregion

        #region General accessor functions
        public DeviceInterfaceOperand[] GetDeviceEntriesEntries()
        {
            // The clone is shallow: a caller can reorder or replace slots without affecting the
            // item, but the elements are the same operand objects.
            return (DeviceInterfaceOperand[])this.devInterfaceEntries.Clone();
        }

        /// <summary>
        /// By default no capabilities are required; derived items override this to declare theirs.
        /// </summary>
        public virtual DeviceCapabilityId[] GetRequiredCapabilities()
        {
            return new DeviceCapabilityId[0];
        }
        #endregion

        public DeviceInterface[] ResolveDeviceInterfaces(ISequenceOperandsProvider resolverProvider, bool allowEmptyOperands)
        {
            // A null provider gives an empty array. A provider without a resolver throws a
            // RunSequenceException instead.
            if (resolverProvider == null) return new DeviceInterface[0];
            IDeviceInterfaceResolver resolver = (IDeviceInterfaceResolver)resolverProvider.GetResolver(typeof(IDeviceInterfaceResolver));

            if (resolver != null)
                return resolver.ResolveDeviceInterfaces(GetDeviceEntriesEntries(), allowEmptyOperands);
            else
                throw new RunSequenceException("Failed to resolve device interfaces.");
        }

        /// <summary>
        /// Resolved interfaces that are not a T are logged and dropped, so the result can be
        /// shorter than the entries. For example, 3 resolved interfaces where 1 is not a T give an
        /// array of 2.
        /// </summary>
        public T[] ResolveDeviceInterfaces<T>(ISequenceOperandsProvider resolverProvider, bool allowEmptyOperands) 
            where T: class
        {
            DeviceInterface[] devIfs = ResolveDeviceInterfaces(resolverProvider, allowEmptyOperands);
            List<T> ts = new List<T>();
            foreach (DeviceInterface devIf in devIfs)
            {
                T t = devIf as T;
                if (t != null)
                    ts.Add(t);
                else
                    dbgLogger.Error(string.Format("Failed to cast resolved device interface to {0}", typeof(T)));
            }

            return ts.ToArray();
        }

        protected ValidationErrors ValidateDeviceInterfaces(ISequenceOperandsProvider resolverProvider)
        {
            // Unlike ResolveDeviceInterfaces, a missing provider or resolver does not throw here.
            // It returns a collection holding one "resolver" error.
            IDeviceInterfaceResolver resolver = resolverProvider != null ? (IDeviceInterfaceResolver)resolverProvider.GetResolver(typeof(IDeviceInterfaceResolver)) : null;
            if (resolver != null)
                return resolver.ValidateDeviceInterfaces(devInterfaceEntries);
            else
            {
                ValidationErrors errors = new ValidationErrors();
                errors.AddError("resolver", "Failed to retrieve device interface resolver.");
                return errors;
            }
        }

        /// <summary>
        /// Each entry's short name is joined with the current culture's list separator plus a
        /// space, and an empty or null short name falls back to the full name. For example, with
        /// separator ",", entries ("A") and ("", "B Unit") give "A, B Unit". An empty array gives
        /// "(none)".
        /// </summary>
        protected string GetDeviceInterfacesName()
        {
            StringBuilder names = new StringBuilder();

            foreach (DeviceInterfaceOperand opDeviceInterfaceData in devInterfaceEntries)
            {
                if (names.Length > 0)
                    names.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ");

                string shortName = opDeviceInterfaceData.ShortName;
                if (shortName != null && shortName.Length > 0)
                    names.Append(opDeviceInterfaceData.ShortName);
                else
                {
                    string longName = opDeviceInterfaceData.FullName;
                    names.Append(longName);
                }
            }

            if (names.Length == 0)
                names.Append("(none)");

            return names.ToString();
        }

        #region Cloning, Serialization and Compares

        /// <summary>
        /// The cast relies on the base method returning a DataSet, which RunSequenceItem.ToDataSet
        /// does. The entries are appended as one vector in array order.
        /// </summary>
        protected override Value ToDataSet(DataSetSerializer serializer)
        {
            Value result = base.ToDataSet(serializer);
            DataSet data = (DataSet)result;

            VectorValue vectorValue = new VectorValue();
            foreach (DeviceInterfaceOperand docOpDeviceInterfaceData in devInterfaceEntries)
            {
                vectorValue.Add(serializer.SerializeObject(docOpDeviceInterfaceData));
            }
            data.addValue(vectorValue, "devInterfaceEntries");
            return data;
        }

        protected override void InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version)
        {
            base.InitFromDataSet(deserializer, data, version);

            DataSet dsData = (DataSet)data;
            VectorValue vectorValue = (VectorValue)dsData.getValue("devInterfaceEntries");
            // The array is sized from the vector count and filled in stored order. The view is
            // then rebuilt, because the old one still wraps the previous array.
            devInterfaceEntries = new DeviceInterfaceOperand[vectorValue.Count];
            int i = 0;
            foreach (Value devData in vectorValue)
            {
                devInterfaceEntries[i++] = deserializer.Deserialize<DeviceInterfaceOperand>(devData);
            }
            m_operands = new ReadOnlyCollection<IRunSequenceOperand>(devInterfaceEntries);
        }


        public override ReadOnlyCollection<IRunSequenceOperand> Operands
        {
            get { return m_operands; }
        }

        #endregion

        /// <summary>
        /// This replaces the base Validate rather than extending it. It starts from the device
        /// interface errors and then adds settings errors keyed by the settings' instance id.
        /// Reading Settings may create the settings object through CreateSettings.
        /// </summary>
        public override ValidationErrors Validate(ISequenceOperandsProvider resolverProvider)
        {
            ValidationErrors errors = ValidateDeviceInterfaces(resolverProvider);
            if (Settings != null)
                errors.AddSubErrors(Settings.InstanceId, ValidateSettings(resolverProvider));
            return errors;
        }
        
    }
}
