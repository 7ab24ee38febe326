/*
 * Abstract base for served multimeter devices. Subclasses supply per-channel DataSets through
 * GetChannelData, plus the lists of functions, ranges and resolutions. This class reads the
 * current channel settings from those data sets by field name and maps them back to entries of the
 * lists. The read helpers report a DataSetException through Unexpected.exception and then return a
 * default value. The class also keeps a table of channel locks, so repeated LockChannel calls on
 * one channel can be undone one at a time by UnlockChannel.
 */
using System;
using System.Threading;

using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.DataSets;

using System.Collections;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{	
	public abstract class HPMultimeterDevice : ServedDevice {
		private DataSet hpData;
		IHPMultimeterServerDevice serverDevice;
		
		protected HPMultimeterDevice(IHPMultimeterServerDevice serverDevice, DataSet hpData) : base(serverDevice) {
			this.hpData = hpData;
			this.serverDevice = serverDevice;
		}
		
		protected DataSet HPData {
			get {
				return hpData;
			}
		}
		
		protected abstract DataSet GetChannelData(int chIndex);
		
		public abstract bool IsMultiChannel {get;}
		public abstract int NumChannels {get;}
		public abstract ChannelFunction[] GetFunctions(int chIndex);
		public abstract ChannelRange[] GetRanges(int chIndex, ChannelFunction func);
		public abstract ChannelResolution[] GetResolutions(int chIndex, ChannelFunction func, ChannelRange range);
		
		// Enables an application to lock the state of a channel, 
		public void LockChannel (int chIndex) {
			// A null channel data set makes the call do nothing, and then nothing is recorded for
			// UnlockChannel to release.
			DataSet channelData = GetChannelData (chIndex);
			
			if (channelData != null) {
				// The data-set lock is taken before entering the channelLockHash monitor, so time
				// spent in Lock is not spent holding the table.
				AcquiredLock myLock = channelData.Lock (1);
				lock (channelLockHash) {
					// Each entry is either a single AcquiredLock or, once a second lock is taken,
					// a Stack of them. For example, three calls on channel 2 leave a stack of
					// three.
					object prevLock = channelLockHash[chIndex];
					if (prevLock == null) {
						channelLockHash[chIndex] = myLock;
					} else if (prevLock is AcquiredLock) {
						Stack locksStack = new Stack ();
						locksStack.Push (prevLock);
						locksStack.Push (myLock);
						channelLockHash[chIndex] = locksStack;
					} else {
						((Stack) prevLock).Push (myLock);
					}
				}
			}
		}
		
		// Unlocks the channel.
		public void UnlockChannel (int chIndex) {
			lock (channelLockHash) {
				// Releases the most recent lock first. A stack popped down to one entry stays a
				// Stack until it reaches zero, and a channel with no entry is left alone.
				object curLock = channelLockHash[chIndex];
				AcquiredLock lockToUnlock = null;
				
				if (curLock is AcquiredLock) {
					lockToUnlock = (AcquiredLock) curLock;
					channelLockHash.Remove (chIndex);
				} else if (curLock is Stack) {
					Stack locksStack = (Stack) curLock;
					lockToUnlock = (AcquiredLock) locksStack.Pop ();
					if (locksStack.Count == 0) {
						channelLockHash.Remove (chIndex);						
					}
				}
				
				if (lockToUnlock != null) {
					// Unlock runs while the table monitor is still held.
					lockToUnlock.Unlock ();
				}
			}
		}
		
		
		public abstract void SetChannelFunction(int channel, string function, double range, double resolution);
		public abstract void SetChannelDelay (int channel, double delay);
		public abstract void SetChannelScaling (int channel, double gain, double offset, string unit);
		public abstract void SetChannelScalingEnabled (int channel, bool enabled);
		public abstract void SetScanInclude (int channel, bool include);
		public abstract void SetScanAlways (bool enable);
		public abstract void SetTrigTimer (double trigTimer);
		public abstract void RestartScan ();
		
		public virtual string GetChannelIDString (int chIndex) {
			return serverDevice.GetChannelIDString (chIndex);
		}
		
		public virtual void SetChannelName(int channel, string name) {
			try {
				DataSet channelData = GetChannelData (channel);
				channelData.setString("name", name);
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
		}
		
		/// <summary>
		/// Returns null both when the channel data set is missing and after a read failure.
		/// </summary>
		public string GetChannelName (int chIndex) {
			DataSet channelData = GetChannelData (chIndex);
			if (channelData != null) {
				try {
					return channelData.getString ("name");
				} catch (DataSetException e) {
					Unexpected.exception (e);
				}
			}
			return null;
		}
		
		public bool GetScanInclude (int chIndex) {
			try {
				DataSet channelData = GetChannelData (chIndex);
				return channelData.getRawBoolean ("scan");
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
			return false;
		}
		
		public bool GetScalingEnabled (int chIndex) {
			try {
				DataSet channelData = GetChannelData (chIndex);
				return channelData.getRawBoolean ("scalingEnabled");
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
			return false;
		}
		
		public double GetScalingGain (int chIndex) {
			try {
				DataSet channelData = GetChannelData (chIndex);
				return channelData.getRawFloat ("gain");
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
			return 0;
		}
		
		public double GetScalingOffset (int chIndex) {
			try {
				DataSet channelData = GetChannelData (chIndex);
				return channelData.getRawFloat ("offset");
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
			return 0;
		}
		
		public string GetScalingUnit (int chIndex) {
			try {
				DataSet channelData = GetChannelData (chIndex);
				return channelData.getString ("unit");
			} catch (DataSetException e) {
				Unexpected.exception (e);
			}
			// A failure yields an empty unit rather than null.
			return "";
		}
		
		public ChannelFunction GetCurrentFunction (int chIndex) {
			DataSet channelData = GetChannelData (chIndex);
			if (channelData != null) {
				try {
					// The stored value is the function's ID string (for example "VOLT:DC"),
					// compared with getIDStr against the subclass list. If nothing matches, the
					// method returns null.
					string curFuncIDStr = channelData.getString ("function");
					ChannelFunction[] funcs = GetFunctions (chIndex);
					
					if (funcs == null) {
						return null;
					}
					
					for (int i = 0; i < funcs.Length; i++) {
						if (funcs[i].getIDStr ().Equals (curFuncIDStr)) {
							return funcs[i];
						}
					}
				} catch (DataSetException e) {
					Unexpected.exception (e);
				}
			}
			return null;
		}
		
		public ChannelRange GetCurrentRange (int chIndex, ChannelFunction func) {
			DataSet channelData = GetChannelData (chIndex);
			if (channelData != null) {
				try {
					double curRange = channelData.getRawFloat ("range");
					ChannelRange[] ranges = GetRanges (chIndex, func);
					
					if (ranges == null) {
						return null;
					}
					
					for (int i = 0; i < ranges.Length; i++) {
						// Uses exact double equality, with NaN handled separately because NaN !=
						// NaN. A stored NaN range therefore selects the Auto entry.
						if (ranges[i].getRange () == curRange || (double.IsNaN (ranges[i].getRange ()) && double.IsNaN (curRange))) {
							return ranges[i];
						}
					}
				} catch (DataSetException e) {
					Unexpected.exception (e);
				}
			}
			return null;
		}
		
		public ChannelRange GetCurrentRange (int chIndex) {
			// The current function may be null; the subclass's GetRanges then decides which list
			// is searched.
			return GetCurrentRange (chIndex, GetCurrentFunction (chIndex));
		}
		
		public ChannelResolution GetCurrentResolution (int chIndex, ChannelFunction func, ChannelRange range) {
			DataSet channelData = GetChannelData (chIndex);
			if (channelData != null) {
				try {
					double curRes = channelData.getRawFloat ("resolution");
					ChannelResolution[] resolutions = GetResolutions (chIndex, func, range);
					
					if (resolutions == null) {
						return null;
					}
					
					for (int i = 0; i < resolutions.Length; i++) {
						if (resolutions[i].getResolution () == curRes || (double.IsNaN (resolutions[i].getResolution ()) && double.IsNaN (curRes))) {
							return resolutions[i];
						}
					}
				} catch (DataSetException e) {
					Unexpected.exception (e);
				}
			}
			return null;
		}
		
		public ChannelResolution GetCurrentResolution (int chIndex) {
			// Chains the other lookups, so the current function is read twice: once here and once
			// inside GetCurrentRange.
			return GetCurrentResolution (chIndex, GetCurrentFunction (chIndex), GetCurrentRange(chIndex));
		}
		
		/// <summary>
		/// Keyed by the boxed channel index. Every access happens inside lock(channelLockHash).
		/// </summary>
		private Hashtable channelLockHash = new Hashtable();
	}
}
