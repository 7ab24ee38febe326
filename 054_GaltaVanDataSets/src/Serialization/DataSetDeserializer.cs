/*
 * Rebuilds objects from Value trees. A DataSet names the target type in "type" and carries the
 * state in "data", while a bare StringValue refers to an instance registered earlier with
 * AddInstanceToken. Each DataSet is mapped to its instance before InitFromDataSet runs, so nested
 * references back to the same DataSet, cycles included, resolve to one object. The map persists
 * across calls on the same deserializer. IDeserializationCallback.OnDeserialization runs after
 * InitFromDataSet.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GaltaVan.Collections;
using GaltaVan.Serialization;

namespace GaltaVan.DataSets.Serialization
{
    public class DataSetDeserializer
    {
        public object Deserialize(Value data, object instance)
        {
            DataSet dataSet = data as DataSet;

            if (dataSet == null)
            {
                StringValue stringValue = data as StringValue;

                if (stringValue == null)
                    throw new ArgumentException("Invalid dataset value provided.", "data");

                object instanceId;
                try
                {
                    // A string in Guid format is looked up as a Guid key; any other string is
                    // looked up as itself.
                    instanceId = new Guid(stringValue.Get());
                }
                catch (FormatException)
                {
                    instanceId = stringValue.Get();
                }

                // Tokens stand for existing instances, so a caller-supplied instance cannot be
                // filled from one.
                if (instance != null)
                    throw new SerializationException("Cannot deserialize a \"token\" instance into a provided instance.");

                if (m_instanceTokens.TryGetValue(instanceId, out instance))
                    return instance;
                else
                    throw new InvalidOperationException(string.Format("A token with the id '{0}' has not been registered.", instanceId));
            }

            object dictInstance;

            // A DataSet seen before returns the object already created for it, even if
            // InitFromDataSet on that object has not finished.
            if (m_deserializedObjects.TryGetValue(dataSet, out dictInstance))
            {
                if (instance != null)
                    throw new SerializationException("Cannot deserialize a \"cycle\" instance into a provided instance.");

                if (dictInstance == null)
                    throw new SerializationException("Found an uninitialized \"cycle\" instance.");

                return dictInstance;
            }

            string typeName = dataSet.getString("type");

            SerializableVersion instanceVersion;
            // instanceVersion is parsed from the type string and passed on to InitFromDataSet.
            Type instanceType = SerializationManager.GetTypeFromString(typeName, out instanceVersion);
            Value instanceData = dataSet.getValue("data");

            if (instance == null)
                instance = SerializationManager.CreateInstance(instanceType);

            if (instance == null)
                throw new SerializationException("Failed to create deserialization instance.");

            // Recorded before InitFromDataSet, so nested calls that meet this DataSet again get
            // this instance instead of recursing without end.
            m_deserializedObjects[dataSet] = instance;


            var serializable = instance as IDataSetDeserializable;
            if (serializable != null)
                serializable.InitFromDataSet(this, instanceData, instanceVersion);
            else
                throw new SerializationException("Failed to deserialize data");

            System.Runtime.Serialization.IDeserializationCallback cb = instance as System.Runtime.Serialization.IDeserializationCallback;
            if (cb != null)
                cb.OnDeserialization(this);

            return instance;
        }

        public T Deserialize<T>(Value data)
        {
            // The cast throws InvalidCastException if the result is not a T.
            return (T)Deserialize(data);
        }

        public object Deserialize(Value data)
        {
            return Deserialize(data, null);
        }

        public void AddInstanceToken(object instance, Guid tokenId)
        {
            if (m_instanceTokens.ContainsKey(tokenId))
                throw new InvalidOperationException("Cannot add several instances for a single token id.");

            m_instanceTokens.Add(tokenId, instance);
        }

        public void AddInstanceToken(object instance, string tokenId)
        {
            // A guid string is not permitted as a token name
            bool immutableId = false;
            try
            {
                new Guid(tokenId);
                immutableId = true;
            }
            catch (FormatException)
            {
            }

            // Rejected because Deserialize parses any Guid-format token string as a Guid and looks
            // up the Guid key, never this string key.
            if (immutableId)
                throw new ArgumentException("The supplied tokenId cannot be a guid string.");

            if (m_instanceTokens.ContainsKey(tokenId))
                throw new InvalidOperationException("Cannot add several instances for a single token id.");

            m_instanceTokens.Add(tokenId, instance);
        }

        Dictionary<DataSet, object> m_deserializedObjects = new Dictionary<DataSet, object>();
        /// <summary>
        /// Keys are either boxed Guids or strings, and a Guid key never matches a string key.
        /// </summary>
        Dictionary<object, object> m_instanceTokens = new Dictionary<object, object>();
    }
}
