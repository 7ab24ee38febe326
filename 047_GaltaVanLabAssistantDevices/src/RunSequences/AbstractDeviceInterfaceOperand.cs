/*
 * Stands for a device interface chosen by a selector, recorded as a selector id, a selector name
 * and an interface type id. Both display names show the selector name, while equality uses only
 * the two ids. The three strings round-trip through a DataSet under fixed keys, so ToDataSet and
 * InitFromDataSet must use the same key names.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    [Serializable]
    public class AbstractDeviceInterfaceOperand : DeviceInterfaceOperand, GaltaVan.DataSets.Serialization.IDataSetSerializable, GaltaVan.DataSets.Serialization.IDataSetDeserializable
    {
        private string m_idDevInterfacesSelector;
        private string m_nameDevInterfacesSelector;
        private string idDeviceInterfaceType;

        public AbstractDeviceInterfaceOperand(string idDevInterfacesSelector, string nameDevInterfacesSelector, string idDeviceInterfaceType) 
        {
            this.m_idDevInterfacesSelector = idDevInterfacesSelector;
            this.m_nameDevInterfacesSelector = nameDevInterfacesSelector;
            this.idDeviceInterfaceType = idDeviceInterfaceType;
        }

        public string IdDevInterfacesSelector
        {
            get 
            {
                return m_idDevInterfacesSelector;
            }            
        }

        public string NameDevInterfacesSelector
        {
            get
            {
                return m_nameDevInterfacesSelector;
            }
        }

        public string IdDeviceInterfaceType
        {
            get
            {
                return idDeviceInterfaceType;
            }
        }

        /// <summary>
        /// FullName and ShortName both return the selector name, so the operand displays the same
        /// way in either form.
        /// </summary>
        public override string FullName
        {
            get 
            {
                return this.m_nameDevInterfacesSelector;
            }
        }

        public override string ShortName
        {
            get 
            {
                return this.m_nameDevInterfacesSelector;
            }
        }

        #region IRunSequenceOperand Members

        /// <summary>
        /// Requires the exact type, so an instance of a subclass never equals this one. Two
        /// operands match when their interface type ids and selector ids are equal as strings,
        /// whatever their names. For example, ids ("t", "s") with names "A" and "B" are equal.
        /// </summary>
        public override bool Equals(GaltaVan.LabAssistant.Devices.RunSequences.IRunSequenceOperand other)
        {
            if (other != null && other.GetType() == typeof(AbstractDeviceInterfaceOperand))
            {                
                AbstractDeviceInterfaceOperand otherOperand = (AbstractDeviceInterfaceOperand)other;
                return (otherOperand.idDeviceInterfaceType == this.idDeviceInterfaceType) && (otherOperand.m_idDevInterfacesSelector == this.m_idDevInterfacesSelector);
            }
            else
            {
                return false;
            }
            
        }

        #endregion

        #region IDataSetSerializable Members

        /// <summary>
        /// Writes the three fields under keys that match the field names, passing each value to
        /// setString as it stands.
        /// </summary>
        GaltaVan.DataSets.Value GaltaVan.DataSets.Serialization.IDataSetSerializable.ToDataSet(GaltaVan.DataSets.Serialization.DataSetSerializer serializer)
        {
            GaltaVan.DataSets.DataSet dataSet = new GaltaVan.DataSets.DataSet();
            dataSet.setString("idDevInterfacesSelector", this.m_idDevInterfacesSelector);
            dataSet.setString("nameDevInterfacesSelector", this.m_nameDevInterfacesSelector);
            dataSet.setString("idDeviceInterfaceType", this.idDeviceInterfaceType);

            return dataSet;
        }

        #endregion

        #region IDataSetDeserializable Members

        /// <summary>
        /// Reads back the keys that ToDataSet writes. data must be a DataSet, or the cast throws
        /// InvalidCastException.
        /// </summary>
        void GaltaVan.DataSets.Serialization.IDataSetDeserializable.InitFromDataSet(GaltaVan.DataSets.Serialization.DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, GaltaVan.Serialization.SerializableVersion version)
        {
            GaltaVan.DataSets.DataSet dataSet = (GaltaVan.DataSets.DataSet)data;

            this.m_idDevInterfacesSelector = dataSet.getString("idDevInterfacesSelector");
            this.m_nameDevInterfacesSelector = dataSet.getString("nameDevInterfacesSelector");
            this.idDeviceInterfaceType = dataSet.getString("idDeviceInterfaceType");
        }

        #endregion
    }
}
