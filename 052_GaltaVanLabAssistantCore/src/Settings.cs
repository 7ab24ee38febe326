/*
 * Keeps named settings in the registry with an in-memory cache in front. Get first checks the
 * cache, then reads the registry, then falls back to the caller's default; whatever non-null value
 * results is cached. Set writes the registry first and then the cache. Common settings live under
 * the local machine hive and others under the current user, each below a fixed base path plus the
 * key name. Subclasses can override RetrieveSetting and AssignSetting to use another store, and
 * UserSettings targets a per-user Settings subkey.
 */
using System;
using System.Collections;
using System.Data;

using Microsoft.Win32;

namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// A base class for providing access to a dictionary of settings.
	/// Derived classes my add automatic storage and retrieval of settings
	/// from specific sources (e.g. XML files).
	/// </summary>
	public class SettingsCollection
	{
		/// <summary>
		/// Appended to the fixed base path to form the registry subkey for this collection.
		/// </summary>
		private string settingsKeyName; 
        private bool commonSettings;
		/// <summary>
		/// Cache of values already read or written. A null result is never stored, so a missing
		/// setting with a null default is looked up in the store on every call.
		/// </summary>
		private Hashtable dictionary = new Hashtable();

		public SettingsCollection(string settingsKeyName, bool commonSettings)
		{
			this.settingsKeyName = settingsKeyName;
            this.commonSettings = commonSettings;
        }

		/// <summary>
		/// Opens the key read-only; returns null when the subkey does not exist.
		/// </summary>
		private RegistryKey OpenSubKey()
		{
            if (commonSettings)
            {
                return Registry.LocalMachine.OpenSubKey(@"Software\GaltaVan\LabAssistant\" + settingsKeyName);
            }
            else
            {
                return Registry.CurrentUser.OpenSubKey(@"Software\GaltaVan\LabAssistant\" + settingsKeyName);
            } 
		}

		/// <summary>
		/// Creates the subkey if it is missing, so writes do not depend on an earlier read.
		/// </summary>
		private RegistryKey CreateSubKey()
		{
            if (commonSettings)
            {
                return Registry.LocalMachine.CreateSubKey(@"Software\GaltaVan\LabAssistant\" + settingsKeyName);
            }
            else
            {
                return Registry.CurrentUser.CreateSubKey(@"Software\GaltaVan\LabAssistant\" + settingsKeyName);
            } 
		}

        /// <summary>
        /// Returns the specified setting.
        /// The value may be null.
        /// </summary>
        protected virtual object RetrieveSetting(string key)
        {
            // The key is disposed after one read. A missing subkey or value yields null.
            using (RegistryKey registryKey = OpenSubKey())
            {
                if (registryKey != null)
                    return registryKey.GetValue(key);
            }
            return null;
        }

        /// <summary>
        /// Returns the specified setting, or null if no setting is found.
        /// </summary>
        private object GetSetting(string key, object defaultValue)
		{
			// The first value found wins for the life of the object. For example, Get("A", 80)
			// with no stored value caches 80, and a later Get("A", 90) returns 80.
			object res = dictionary[key];
			
			if (res == null)
			{
				res = RetrieveSetting(key);

				if (res == null)
				{
					res = defaultValue;
				}
							
				if (res != null)
					dictionary[key] = res;
			}

			return res;
		}


		/// <summary>
		/// Returns the value of key if key exists in the dictionary.
		/// Otherwise, the value defaultValue is returned.
		/// </summary>
		/// <param name="key">The key of the setting to be retrieved</param>
		/// <param name="defaultValue">The default value of the specified setting.</param>
		/// <returns>The value of key if key exists in the dictionary; otherwise, defaultValue.</returns>
		public string Get(string key, string defaultValue)
		{
			// The stored value must already be a string; any other registry value kind makes this
			// cast throw.
			return (string) GetSetting(key, defaultValue);
		}

		/// <summary>
		/// Returns the value of key if key exists in the dictionary.
		/// Otherwise, the value defaultValue is returned.
		/// </summary>
		/// <param name="key">The key of the setting to be retrieved</param>
		/// <param name="defaultValue">The default value of the specified setting.</param>
		/// <returns>The value of key if key exists in the dictionary; otherwise, defaultValue.</returns>
		public string[] Get(string key, string[] defaultValue)
		{
			// Matches a multi-string registry value; other kinds make the cast throw.
			return (string[]) GetSetting(key, defaultValue);
		}
        
		/// <summary>
		/// Returns the value of key if key exists in the dictionary.
		/// Otherwise, the value defaultValue is returned.
		/// </summary>
		/// <param name="key">The key of the setting to be retrieved</param>
		/// <param name="defaultValue">The default value of the specified setting.</param>
		/// <returns>The value of key if key exists in the dictionary; otherwise, defaultValue.</returns>
		public int Get(string key, int defaultValue)
		{
            // The cached or stored value must be a boxed int, as for a DWORD registry value.
            return (int) GetSetting(key, defaultValue); 
		}

		/// <summary>
		/// Returns the value of key if key exists in the dictionary.
		/// Otherwise, the value defaultValue is returned.
		/// </summary>
		/// <param name="key">The key of the setting to be retrieved</param>
		/// <param name="defaultValue">The default value of the specified setting.</param>
		/// <returns>The value of key if key exists in the dictionary; otherwise, defaultValue.</returns>
		public bool Get(string key, bool defaultValue)
		{
            // The default is passed as 1 or 0, so the cache holds an int either way. Any non-zero
            // stored value reads as true, e.g. 2 gives true.
            return ((int) GetSetting(key, defaultValue == true ? 1 : 0)) != 0;
		}

        /// <summary>
        /// Assigns the specified settings.
        /// </summary>
        protected virtual void AssignSetting(string key, object value)
        {
            // Uses CreateSubKey so the first write creates the subkey.
            using (RegistryKey registryKey = CreateSubKey())
            {
                if (registryKey != null)
                    registryKey.SetValue(key, value);
            }
        }

        /// <summary>
        /// Assigns the specified settings.
        /// </summary>
        private void SetSetting(string key, object value)
		{
			// The store is written before the cache, so if the write throws, the cache keeps its
			// old value.
			AssignSetting(key, value);
			dictionary[key] = value;
		}

		/// <summary>
		/// Assigns the value of key to value, regardless of whether any setting with this key exists already.
		/// </summary>
		/// <param name="key">The key of the value to be set.</param>
		/// <param name="value">The string value to be assigned.</param>
		public void Set(string key, string value)
		{
			// Null values are rejected, since GetSetting would treat a cached null as missing.
			if (key == null || value == null)
				throw new ArgumentNullException("Both key and value must be non-null when calling SetUserSetting");

			SetSetting(key, value);
		}

		/// <summary>
		/// Assigns the value of key to value, regardless of whether any setting with this key exists already.
		/// </summary>
		/// <param name="key">The key of the value to be set.</param>
		/// <param name="value">The string value to be assigned.</param>
		public void Set(string key, string[] value)
		{
			if (key == null || value == null)
				throw new ArgumentNullException("Both key and value must be non-null when calling SetUserSetting");

			SetSetting(key, value);
		}

		/// <summary>
		/// Assigns the value of key to value, regardless of whether any setting with this key exists already.
		/// </summary>
		/// <param name="key">The key of the value to be set.</param>
		/// <param name="value">The string value to be assigned.</param>
		public void Set(string key, int value)
		{
			if (key == null)
				throw new ArgumentNullException("Both key and value must be non-null when calling SetUserSetting");

			SetSetting(key, value);
		}

		/// <summary>
		/// Assigns the value of key to value, regardless of whether any setting with this key exists already.
		/// </summary>
		/// <param name="key">The key of the value to be set.</param>
		/// <param name="value">The string value to be assigned.</param>
		public void Set(string key, bool value)
		{
			if (key == null)
				throw new ArgumentNullException("Key must be non-null when calling SetUserSetting");

			// Stored as 1 or 0 so that Get(key, bool) can cast the value to int.
			SetSetting(key, value ? 1 : 0);
		}
    }

	/// <summary>
	/// Provides access to user settings.
    /// The settings are not shared between users.
	/// </summary>
	public class UserSettings : SettingsCollection
	{
        private Hashtable dictionary = new Hashtable();

        /// <summary>
        /// Reads and writes under the current user hive, in a Settings subkey of the given name.
        /// </summary>
        public UserSettings(string settingsKeyName)
            : base(settingsKeyName + @"\Settings", false)
        {
        }
    }
}
