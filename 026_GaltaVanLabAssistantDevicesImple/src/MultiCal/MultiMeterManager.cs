/*
 * Hands out one HP 34401A server device to a single holder at a time. FindHPDeviceManager returns
 * a live cached manager, or else wraps the first HP34401AServerDevice that ServerDeviceManager
 * reports. A caller then calls Allocate to get a handle, passes it to GetDevice, and disposes it
 * to free the manager for the next caller.
 */
using System;
using System.Collections.Generic;
using Com = GaltaVan.Com;
using Util = GaltaVan.Util;
using GaltaVan.Collections;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;		

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	///		Provides exclusive access to an HP 34401A multimeter device.
	/// </summary>
	internal class MultiMeterManager
	{
		private readonly HP34401AServerDevice m_hpServer;
		private bool isOccupied;		
		private static readonly object s_staticSyncRoot = new object();
		/// <summary>
		/// Weak references let managers that nobody holds be collected; dead entries are removed on
		/// the next lookup.
		/// </summary>
		private static List<WeakReference> s_activeManagers = new List<WeakReference>();
		

		private MultiMeterManager( HP34401AServerDevice hpServer )
		{
			m_hpServer = hpServer;
		}
		
		/// <summary>
		/// Returns null instead of waiting when another handle holds the manager, so callers must
		/// check for null and dispose the handle to release it.
		/// </summary>
		internal AllocHandle Allocate()
		{
			lock( this )
			{
				if( isOccupied )
					return null;
				isOccupied = true;
				return new AllocHandle(this);
			}
		}
		
		/// <summary>
		/// The handle's returned flag makes extra Dispose calls do nothing: only the first one
		/// clears the occupied state.
		/// </summary>
		private void DeAllocate(AllocHandle handle)
		{
			if( handle.isReturned )
				return;
			handle.isReturned = true;
			isOccupied = false;
		}
		
		internal HP34401AServerDevice GetDevice(AllocHandle handle)
		{
			lock( this )
			{
				if( handle.isReturned )
					throw new InvalidOperationException("Handle is disposed");
				return m_hpServer;								
			}
		}
		
		internal static MultiMeterManager FindHPDeviceManager()
		{
			lock( s_staticSyncRoot )
			{
				// Walks backwards so that RemoveAt on a dead entry does not shift entries still to
				// be visited; the first live manager found is reused.
				for( int i=s_activeManagers.Count; --i >= 0 ; )
				{	
					WeakReference weakRef = s_activeManagers[i];
					MultiMeterManager mgr = (MultiMeterManager)weakRef.Target;
					if( mgr != null )
						return mgr;
					s_activeManagers.RemoveAt(i);
				}
				
				IServerDevice[] devices = ServerDeviceManager.getDevices();
				for( int i=0; i<devices.Length; ++i )
				{	
					if( devices[i] is HP34401AServerDevice )
					{
						HP34401AServerDevice hpServer = 
							(HP34401AServerDevice)devices[i];
						
						MultiMeterManager mgr
							 = new MultiMeterManager(hpServer);
						s_activeManagers.Add(new WeakReference(mgr));
						return mgr;
					}
				}
				// Null when no HP 34401A device is registered.
				return null;
			}
		}
						
		internal class AllocHandle : IDisposable
		{
			private MultiMeterManager m_owner;
			internal bool isReturned;			
			internal AllocHandle(MultiMeterManager owner)
			{
				m_owner = owner;
			}
			
			public void Dispose()
			{
				m_owner.DeAllocate(this);
			}
		}	
	}
	
}
