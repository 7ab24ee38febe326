/*
 * Turns objects into DataSet values and keys each instance by the dictionaries' ReferenceComparer.
 * A repeated instance returns the same DataSet, and an instance registered with a Guid or string
 * token becomes a StringValue of that token. Tokens are unique across instances, and string tokens
 * must not parse as a Guid.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.Serialization;
using GaltaVan.Util;

namespace GaltaVan.DataSets.Serialization
{
	public class DataSetSerializer
	{
		private Dictionary<object, DataSet> m_serializedObjects;
		private Dictionary<object, object> m_instanceTokens;

		/// <summary>
		/// The new DataSet is registered before ToDataSet runs, so a nested call for the same
		/// instance returns that DataSet instead of recursing. An instance that is not
		/// IDataSetSerializable, or whose ToDataSet returns null, throws InvalidOperationException.
		/// </summary>
		public Value SerializeObject (object instance)
		{
			DataSet dataSet;
			if (m_serializedObjects.TryGetValue(instance, out dataSet))
				return dataSet;
			
			string strToken;
			object token;
			if (m_instanceTokens.ContainsKey(instance))
			{
				token = m_instanceTokens[instance];
				// A Guid token is written in its default ToString form; a string token is written
				// as is.
				if (token is Guid) 
					strToken = ((Guid)token).ToString();
				else
					strToken = token as string;
				
				return new StringValue(strToken);
			}

			dataSet = new DataSet();
			m_serializedObjects.Add(instance, dataSet);

			IDataSetSerializable dataSetSerializable = instance as IDataSetSerializable;
			Value data = null;
			if (dataSetSerializable != null)
			{
				data = dataSetSerializable.ToDataSet(this);
			}
			
			if (data == null)
				throw new InvalidOperationException ("Failed to serialize object.");

			dataSet.setString("type", SerializationManager.GetTypeString (instance.GetType()));
			dataSet.addValue(data, "data");

			return dataSet;
		}

		public void AddInstanceToken (object instance, Guid tokenId)
		{
			if (m_instanceTokens.ContainsValue(tokenId))
				throw new InvalidOperationException ("Cannot add several instances for a single token id.");
			
			m_instanceTokens.Add(instance, tokenId);
		}
		
		/// <summary>
		/// Rejects strings that parse as a Guid, so a string token can never produce the same
		/// StringValue text as a Guid token; a null tokenId makes the Guid constructor throw
		/// ArgumentNullException.
		/// </summary>
		public void AddInstanceToken (object instance, string tokenId)
		{
			bool IsGuidString = false;
			try
			{
				new Guid(tokenId);
				IsGuidString = true;
			}
			catch (FormatException) {}

			if (IsGuidString)
				throw new ArgumentException ("The supplied tokenId cannot be a guid string.");

			if (m_instanceTokens.ContainsValue(tokenId))
				throw new InvalidOperationException ("Cannot add several instances for a single token id.");
			
			m_instanceTokens.Add(instance, tokenId);
		}

		/// <summary>
		/// Linear scan that returns the first instance whose boxed token equals the argument, or
		/// null.
		/// </summary>
		public object GetInstanceToken(Guid tokenId)
		{
			foreach (KeyValuePair<object, object> pair in m_instanceTokens)
			{
				if (Equals(pair.Value, tokenId))
					return pair.Key;
			}
			
			return null;
		}
		
		public object GetInstanceToken(string tokenId)
		{
			foreach (KeyValuePair<object, object> pair in m_instanceTokens)
			{
				if (Equals(pair.Value, tokenId))
					return pair.Key;
			}

			return null;
		}
		
		public DataSetSerializer()
		{
			m_serializedObjects = new Dictionary<object,DataSet> (ReferenceComparer<object>.Comparer);
			m_instanceTokens = new Dictionary<object, object>(ReferenceComparer<object>.Comparer); 
		}
	}
}
