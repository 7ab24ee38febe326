using System;
using System.Collections.Generic;

using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Impl;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Server;

/// <summary>
/// This is the manager of DeviceIds for all devices in TAMSERVER process
/// </summary>
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	#region DeviceIdManager
	/// <summary>
	/// A singleton class that manages persistent associations between devices identifies by idDevice and devices identified
	/// by serial numbers.  An idDevice identifies a device internally, e.g. a statically identified device, in this implementation
	/// determined by the DeviceID value in the ConnectionType column in the HP tables, where as a serial number
	/// identifies a flashcell-connected device.  The term peripheral will also be used to refer to
	/// flashcell-connected devices.
	/// 
	/// A device may be associated with zero or more peripheral devices, and each peripheral device may be associated
	/// with any number of devices, including zero devices.  All the associations are read from a file
	/// (or from a backup temporary file).  To modify the set of associations, you must create a
	/// Group object, which is returned from BeginGroup(), and while the Group object is still in scope, you can
	/// perform as many modifications to the association set as you like.  When the Group object goes out of scope,
	/// the subscribers of the modified devices are notified.  Alternatively, you can use the @see AssociateExclusively 
	/// methods to do all the changes to an association set in one operation.
	/// 
	/// The association to a specific serial no can be looked up in either direction, using the @see GetAssociatedDeviceIds
	/// or @see GetAssociatedSerialNos methods.
	/// 
	/// To receive events associated to a specific device, the caller must use the SubscribeToDevice method.
	/// 
	/// NOTE: In the old system, there was just one ServerSettings file where both serial number and idDevice were represented.
	/// However, SerialNumber settings would only be set after the whole system is up and running and settings are no longer
	/// Acquiring the lock on the file.
	/// In the new one, Router will be the only one creating the ServerSettings (because Router is started first) and therefore
	/// current devices will never recognised.  To solve this problem, we will use a seperate file starting now
	/// (important! not for older versions) that will serve as a central place for both serialnumber and deviceId.  Therefore this file
	/// will be created by Router and read from everyone else (lock properly).
	/// </summary>
	public class DeviceIdManager
	{
		// This is a singleton class
		/// <summary>
		/// Syncronization object for thread safety in the singleton
		/// </summary>
		static private object syncRoot = new object();

		static DeviceIdManager()
		{
			LoadAssociations();
		}

		/// <summary>
		/// Getter method for the SyncRoot
		/// </summary>
		static private object SyncRoot
		{
			get
			{
				return syncRoot;
			}
		}

		/// <summary>
		/// Subscribe to changes in the associations between the specified device and the serial numbers it is
		/// associated with
		/// </summary>
		/// <param name="idDevice">Device id of device</param>
		/// <param name="handler">Callback for when any association changes to the specified device id</param>
		static public void SubscribeToDevice(int idDevice, DeviceIdEventHandler handler) {
			DeviceData data;

			lock (SyncRoot)
			{
				data = (DeviceData)serialNosByDI[idDevice];

				// A subscriber may register before the device has any serial numbers. The entry is
				// created with an empty array so the handler has somewhere to live and is called
				// once associations are added.
				if (data == null)
				{
					data = new DeviceData(idDevice);
					serialNosByDI[idDevice] = data;
				}

				data.SerialNosChangedHandler += handler;
			}
		}


		/// <summary>
		/// Unregister the calback previously registered by the SubscribeToDevice method
		/// </summary>
		/// <param name="idDevice"></param>
		/// <param name="handler"></param>
		static public void UnsubscribeToDevice(int idDevice, DeviceIdEventHandler handler) {
			DeviceData data;

			lock (SyncRoot)
			{
				data = (DeviceData)serialNosByDI[idDevice];

				// Unsubscribing from a device that has no entry does nothing.
				if (data == null)
				{
					return;
				}

				data.SerialNosChangedHandler -= handler;
			}
		}


		#region Persistence

		/// <summary>
		/// Subroutine used by LoadAssociations to read in data from one of the association files
		/// </summary>
		/// <param name="filename"></param>
		static private void LoadAssociations(string filename)
		{
			lock (SyncRoot)
			{
				// Each file read starts from empty tables. If the regular file fails part-way,
				// nothing it left behind mixes into what is read from the backup.
				serialNosByDI.Clear();
				deviceIdsBySN.Clear();

				string str = DataSetFile.readStringFile(filename);
				using (DatasetInputStream stream = new StringDatasetInputStream(str))
				{
					// The expected layout is an outer block of entries. Each entry is an idDevice,
					// a ":" decoration and an inner block of serial numbers separated by ",". The
					// do/while reads at least one serial number per entry, so an entry with an
					// empty inner block fails the read.
					stream.expectBlockBegin(1);
					while (stream.peekBlockEnd(1) == 0)
					{
						int idDevice = stream.readInt();
						stream.expectDecoration(":");
						stream.expectBlockBegin(1);

						do
						{
							int sn = stream.readInt();
							Associate(idDevice, sn);
						} while (stream.matchAndEat(","));

						stream.expectBlockEnd(1);
					}
					stream.expectBlockEnd(1);
				}
				isModified = false;
			}
		}

		static protected string GetFilename(bool temporary) {
			string dataDir = RouterSettings.getCommonApplicationDataFolder();

			// The regular table ends in ".dat" and the backup in ".tmp". Both live in the Router
			// folder under the common application data folder.
			string fileName = dataDir + @"\Router\DeviceIdTable" + (temporary ? ".tmp" : ".dat");

			return fileName;
		}

        /// <summary>
        /// Read the associations from the persistence files (regular and backup file
        /// </summary>
        static private void LoadAssociations()
        {
            lock (SyncRoot)
            {
                serialNosByDI.Clear();
                deviceIdsBySN.Clear();

                // The depth is raised while loading so that each Associate call made by the file
                // reader sits inside an open group. Those calls then never bring the depth to
                // zero, which would save the table and notify subscribers part-way through the
                // load. isModified is reset afterwards for the same reason.
                groupDepth++;
                try
                {
                    // If the regular file cannot be read or parsed, the backup ".tmp" file is
                    // tried. If both fail, the manager starts with no associations.
                    LoadAssociations(GetFilename(false));
                }
                catch (Exception)
                {
                    try
                    {
                        LoadAssociations(GetFilename(true));
                    }
                    catch (Exception)
                    {
                        // If neither the regular or backup file could be read, we must be
                        // willing to accept this
                        serialNosByDI.Clear();
                        deviceIdsBySN.Clear();
                    }
                }
                groupDepth--;
                isModified = false;
            }
        }

		/// <summary>
		/// Save the current set of associations
		/// </summary>
		static private void SaveAssociations()
		{
		}

		#endregion

		#region Collection modification methods

		static private int[] Remove(int[] array, int val)
		{
			// The result is one element shorter, so val must occur in the array exactly once. For
			// example, [3,7,9] without 7 gives [3,9]. Removing 4 from [3,7,9] throws when the
			// third kept element finds no free slot.
			int[] resultArray = new int[array.Length - 1];
			int count = 0;
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] != val)
				{
					if (count >= resultArray.Length)
					{
						throw new ArgumentException(
							"Tried to remove an association that didn't exist");
					}
					resultArray[count++] = array[i];
				}
			}
			return resultArray;
		}

		static private int[] Add(int[] array, int val)
		{
			// A serial number with no entry in deviceIdsBySN yields null here, so the first device
			// for it starts a one-element array.
			if (array == null)
			{
				return new int[] { val };
			}
			// A new array is built instead of changing the old one. Arrays already handed out by
			// GetAssociatedSerialNos, GetAssociatedDeviceIds or DeviceIdEventArgs therefore keep
			// the contents they had when they were returned. A duplicate value throws, so each
			// value appears at most once in each array.
			int[] resultArray = new int[array.Length + 1];
			for (int i = 0; i < array.Length; i++)
			{
				int v = array[i];
				resultArray[i] = v;
				if (v == val)
				{
					throw new ArgumentException(
						"Tried to add an association that already existed");
				}
			}
			resultArray[array.Length] = val;
			return resultArray;
		}

		static private bool Contains(int[] array, int val)
		{
			if (array == null)
			{
				return false;
			}

			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] == val)
				{
					return true;
				}
			}
			return false;
		
		}

		static private void AddModifiedDevice(int idDevice)
		{
			// Each device is kept in the list only once, so it is notified at most once per
			// outermost group.
			if (modifiedDevices.Contains(idDevice))
			{
				return;
			}
			modifiedDevices.Add(idDevice);
		}

		#endregion

		/// <summary>
		/// Query if the specified device is associated with the specified serial number
		/// </summary>
		static public bool AreAssociated(int idDevice, int serialNo)
		{
			lock (SyncRoot)
			{
				DeviceData data = (DeviceData)serialNosByDI[idDevice];
				if (data == null)
				{
					return false;
				}
				foreach (int sn in data.serialNos)
				{
					if (sn == serialNo)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Remove an association between the specified device and the specified serial number.  The association must
		/// exist before calling this method
		/// </summary>
		static private void RemoveAssociation(int idDevice, int serialNo)
		{

			lock (SyncRoot)
			{
				DeviceData data = (DeviceData)serialNosByDI[idDevice];

				if (data == null)
				{
					throw new ArgumentException("Tried to remove an association that didn't exist");
				}

				int[] serialNosForDevice = data.serialNos;
				int[] newSerialNosForDevice = Remove(serialNosForDevice, serialNo);
				// Both directions are updated together, so deviceIdsBySN always mirrors the
				// serialNos arrays of the DeviceData entries.
				int[] deviceIdsForSN = (int[])deviceIdsBySN[serialNo];
				int[] newDeviceIdsForSN = Remove(deviceIdsForSN, idDevice);

				data.serialNos = newSerialNosForDevice;
				
				// The key is dropped when no device remains, so a serial number with no devices
				// has no entry. GetAssociatedDeviceIds then returns the shared empty array for it.
				deviceIdsBySN.Remove(serialNo);
				if (newDeviceIdsForSN.Length > 0)
				{
					deviceIdsBySN.Add(serialNo, newDeviceIdsForSN);
				}

				isModified = true;
				AddModifiedDevice(idDevice);
			}
		}

		/// <summary>
		/// Add an association between the specified device and the specified serial number.  The association must
		/// not exist before calling this method
		/// </summary>
		static private void AddAssociation(int idDevice, int serialNo)
		{
			lock (SyncRoot)
			{
				DeviceData data = (DeviceData)serialNosByDI[idDevice];
				if (data == null)
				{
					data = new DeviceData(idDevice);
					serialNosByDI[idDevice] = data;
				}

				int[] serialNosForDevice = data.serialNos;
				int[] deviceIdsForSN = (int[])deviceIdsBySN[serialNo];
				
				int[] newSerialNosForDevice = Add(serialNosForDevice, serialNo);
				int[] newDeviceIdsForSN = Add(deviceIdsForSN, idDevice);

				data.serialNos = newSerialNosForDevice;
				
				// Hashtable.Add throws on an existing key, so the old entry has to be removed
				// before the new array is added.
				if (deviceIdsForSN != null) {
					deviceIdsBySN.Remove(serialNo);
				}
				deviceIdsBySN.Add(serialNo, newDeviceIdsForSN);

				isModified = true;
				AddModifiedDevice(idDevice);
			}
		}

		#region inner class Group

		/// <summary>
		/// Manages a single update to the collection of associations.   Upon object creation in the BeginGroup()
		/// method, groupDepth is incremented.  When the Group object is disposed, groupDepth is decremented,
		/// and when the groupDepth goes to zero (and no previous group remains open), the subscribers of the
		/// modified devices are notified.  You can also explicitly call the End method to notify the manager
		/// that you have performed all your modifications.  The default behaviour only occurs if you let the Group
		/// object go out of scope without calling End first.
		/// </summary>
		public class Group : IDisposable
		{
			internal bool isEnded = false;
			internal void End()
			{
				EndGroup(this);
			}

			#region IDisposable Members

			void IDisposable.Dispose()
			{
				End();
			}

			#endregion
		}

		/// <summary>
		/// Begin preforming an update to the set of associations.  The update may instantly be committed to the association set, or
		/// after several calls to AddAssociation and RemoveAssociation methods, depending on the modification state after performing all those calls.
		/// </summary>
		static public Group BeginGroup()
		{
			Group result;
			lock (SyncRoot)
			{
				// The list of modified devices is reset only when the outermost group opens.
				// Devices touched in nested groups then add to one list for the whole batch.
				if (groupDepth == 0)
				{
					modifiedDevices.Clear();
				}
				groupDepth++;
				result = new Group();
			}
			return result;
		}

		static private void EndGroup(Group group)
		{
			lock (SyncRoot)
			{
				// This makes End and Dispose safe to call on the same Group one after the other.
				// Without the flag, a Group ended explicitly and then disposed by its using block
				// would lower groupDepth twice.
				if (group.isEnded)
				{
					return;
				}
				group.isEnded = true;
				groupDepth--;
				// Saving and notifying happen only when the outermost group closes and a change
				// was made. For example, AssociateExclusively opens a group and Associate or
				// AddAssociation work inside it, so subscribers get one notification per device
				// for the whole batch. Handlers run on this thread while SyncRoot is still held.
				if (groupDepth == 0 && isModified)
				{
					SaveAssociations();
					for (int i = 0; i < modifiedDevices.Count; i++)
					{
						int idDevice = modifiedDevices[i];
						DeviceData data = (DeviceData)serialNosByDI[idDevice];
						if (data != null)
						{
							data.NotifyChange();
						}
					}
					modifiedDevices.Clear();
				}
			}
		}
		#endregion

		#region Public association queries

		/// <summary>
		/// One shared zero-length instance is returned for every lookup that finds nothing.
		/// </summary>
		static private readonly int[] emptyArray = new int[0];

		/// <summary>
		/// Get an array of device ids of the devices that are associated with the specified
		/// serial number.
		/// </summary>
		static public int[] GetAssociatedDeviceIds(int serialNo)
		{
			lock (SyncRoot)
			{
				int[] result = (int[])deviceIdsBySN[serialNo];
				if (result == null)
				{
					result = emptyArray;
				}
				return result;
			}
		}

		/// <summary>
		/// Get an array of devices ids of all the serial number devices the specified device is associated with
		/// </summary>
		/// <param name="idDevice">Device id of the device to get associations for</param>
		/// <returns>Array of serial numbers associated with the device id</returns>
		static public int[] GetAssociatedSerialNos(int idDevice)
		{
			lock (SyncRoot)
			{
				DeviceData data = (DeviceData)serialNosByDI[idDevice];
				if (data == null)
				{
					return emptyArray;
				}
				return data.serialNos;
			}
		}

		#endregion

		#region Public Association manipulation

		/// <summary>
		/// Performs an Assocation operation all on an existing association set (protected by a single Group, 
		/// thereby attempting to incur the least amount of notifications associated with repeated
		/// Associate operations.
		/// </summary>
		/// <param name="idDevice">Device id of the device to use when associating</param>
		/// <param name="serialNo">The serial number of the device to use when associating</param>
		static public void Associate(int idDevice, int serialNo) {
			// Monitor locks can be re-entered, so the nested BeginGroup, AreAssociated and
			// AddAssociation calls can take SyncRoot again on the same thread.
			lock (SyncRoot)
			{
				using (BeginGroup())
				{
					// An existing association is left alone, because AddAssociation would throw on
					// a duplicate.
					if (!AreAssociated(idDevice, serialNo))
					{
						AddAssociation(idDevice, serialNo);
					}
				}
			}
		}

		/// <summary>
		/// Replace the set of serial numbers associated with the specfied device id with the specified serial numbers.  The formerly
		/// associated serial numbers which are no longer associated with the device are also removed.  The serial number device ids
		/// formerly associated with the device id are also subscribed to the change.
		/// </summary>
		static public void AssociateExclusively(int idDevice, int[] serialNos)
		{

			lock (SyncRoot)
			{
				using (BeginGroup())
				{

					// This is the array as it was before the loop. RemoveAssociation replaces
					// data.serialNos with a new array rather than changing this one, so it is safe
					// to iterate while removing.
					int[] oldAssociatedSerialNos = GetAssociatedSerialNos(idDevice);
					for (int i = 0; i < oldAssociatedSerialNos.Length; i++)
					{
						int sn = oldAssociatedSerialNos[i];
						if (!Contains(serialNos, sn))
						{
							RemoveAssociation(idDevice, sn);
						}
					}
					for (int i = 0; i < serialNos.Length; i++)
					{
						int sn = serialNos[i];
						// A serial number may stay linked to only this device. Every other device
						// loses it, and RemoveAssociation marks those devices as modified, so
						// their subscribers are notified too when the group ends.
						int[] formerAssociatedDeviceIds = GetAssociatedDeviceIds(sn);
						for (int k = 0; k < formerAssociatedDeviceIds.Length; k++)
						{
							if (formerAssociatedDeviceIds[k] != idDevice)
							{
								RemoveAssociation(formerAssociatedDeviceIds[k], sn);
							}
						}
						if (!AreAssociated(idDevice, sn))
						{
							AddAssociation(idDevice, sn);
						}
					}
				}
			}
		}

		#region Overloads

		static public void AssociateExclusively(int idDevice, int serialNo)
		{
			AssociateExclusively(idDevice, new int[] { serialNo });
		}
		#endregion

		#endregion

		#region class DeviceData
		private class DeviceData
		{
			private int idDevice;
			internal DeviceIdEventHandler SerialNosChangedHandler;
			internal int[] serialNos = new int[0];

			internal DeviceData(int idDevice)
			{
				this.idDevice = idDevice;
			}
			internal void NotifyChange()
			{
				// The delegate is copied to a local so the null check and the call use the same
				// handler list. The sender is always null, and the array passed is the device's
				// current array.
				DeviceIdEventHandler handler = SerialNosChangedHandler;
				if (handler != null)
				{
					handler(null, new DeviceIdEventArgs(idDevice, serialNos));
				}
			}
		}
		#endregion

		#region Static members
		/// <summary>
		/// Hashtable idDevice -> DeviceData containing serial numbers
		/// </summary>
		static private Hashtable serialNosByDI = new Hashtable();

		/// <summary>
		/// Hashtable serialNo -> int[] containing deviceids
		/// </summary>
		static private Hashtable deviceIdsBySN = new Hashtable();

		static private int groupDepth = 0;
		static private bool isModified = false;
		static private IntVector modifiedDevices = new IntVector();
		#endregion
	}
	#endregion
	
	#region DeviceIdEventArgs
	/// <summary>
	/// The event args supplied when the set of associations has changed, and someone is asking for
	/// the set of associations (the serial numbers) for a particular idDevice.
	/// </summary>
	public class DeviceIdEventArgs
	{
		private int idDevice;
		private int[] sns;
		public DeviceIdEventArgs(int idDevice, int[] sns)
		{
			this.idDevice = idDevice;
			this.sns = sns;
		}
		public int IdDevice
		{
			get
			{
				return idDevice;
			}
		}
		public int[] SerialNos
		{
			get
			{
				return sns;
			}
		}
	}
	#endregion
}
