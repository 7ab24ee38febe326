/*
 * Defines the abstract run-sequence operand for device interfaces and a concrete operand that
 * wraps a DeviceInterface. The concrete operand serializes its names together with the interface.
 * On deserialization it keeps the stored names, so FullName and ShortName still answer when the
 * interface cannot be restored.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Serialization;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    [Serializable]
    public abstract class DeviceInterfaceOperand : IRunSequenceOperand, IEquatable<IRunSequenceOperand> {
        public abstract string FullName {get;}
        public abstract string ShortName {get;}

        public abstract bool Equals(IRunSequenceOperand other);
    }

    /// <summary>
    /// Run sequence operand that refers to a device interface.
    /// </summary>
    [Serializable]
    public class ConcreteDeviceInterfaceOperand : DeviceInterfaceOperand, IDataSetSerializable, IDataSetDeserializable {
        DeviceInterface devInterface;

        string m_shortName;
        string m_fullName;

        public ConcreteDeviceInterfaceOperand(DeviceInterface devInterface) {
            this.devInterface = devInterface;
        }
        public DeviceInterface DeviceInterface {
            get {
                return devInterface;
            }
        }

        public override string FullName {
            get {
                // A null interface means deserialization could not restore it; the name saved with
                // the operand is returned instead.
                if (devInterface == null) {
                    return m_fullName;
                }
                return devInterface.FullName;
            }
        }

        public override string ShortName {
            get {
                if (devInterface == null) {
                    return m_shortName;
                }
                return devInterface.ShortName;
            }
        }

        public override bool Equals(IRunSequenceOperand other) {
            // Only the exact type matches, so a subclass instance is never equal; matching
            // operands must wrap the same interface as compared by ==.
            if ((other != null) && (other.GetType() == typeof(ConcreteDeviceInterfaceOperand))) {
                ConcreteDeviceInterfaceOperand operand = (ConcreteDeviceInterfaceOperand)other;
                return operand.devInterface == devInterface;
            }
            else {
                return false;
            }
        }

        #region IDataSetSerializable Members

        Value IDataSetSerializable.ToDataSet(DataSetSerializer serializer) {
            // This could be based on the Device Interface Process Reference Values
            DataSet dataSet = new DataSet();
            // Names are read through the properties, so a live interface's current names are
            // saved, and InitFromDataSet can fall back to them later.
            dataSet.setString("fullName", FullName);
            dataSet.setString("shortName", ShortName);
            dataSet.addValue(serializer.SerializeObject(devInterface), "devInterface");
            return dataSet;
        }
        #endregion

        #region IDataSetDeserializable Members

        void IDataSetDeserializable.InitFromDataSet(DataSetDeserializer deserializer, Value data, GaltaVan.Serialization.SerializableVersion version) {
            DataSet dataSet = (DataSet)data;
            // Both names are optional in the stored data; a missing one leaves its field null.
            if (dataSet.exists("shortName")) {
                m_shortName = dataSet.getString("shortName");
            }
            if (dataSet.exists("fullName")) {
                m_fullName = dataSet.getString("fullName");
            }
            // An InvalidOperationException from deserializing the interface is swallowed, leaving
            // devInterface null so the properties serve the stored names.
            try {
                devInterface = deserializer.Deserialize<DeviceInterface>(dataSet.getValue("devInterface"));
            }
            catch (InvalidOperationException) {
            }
        }
        #endregion
    }
}
