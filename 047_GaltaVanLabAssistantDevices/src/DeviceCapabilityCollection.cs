/*
 * Defines a Guid-backed capability id with value equality, and a read-only list of such ids that
 * answers membership questions and builds new collections by set intersection and union. The ids
 * compare only by their Guid, so ids parsed from the same string are equal and hash alike. Lookups
 * in the collection are linear scans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GaltaVan.LabAssistant.Devices
{
	[Serializable]
	public struct DeviceCapabilityId : IEquatable<DeviceCapabilityId>
	{
		private Guid id;

		public DeviceCapabilityId( string idString )
		{
			// The Guid constructor throws on a null or malformed string, so bad input fails here
			// rather than producing an Empty id.
			id = new Guid( idString );
		}

		private DeviceCapabilityId( Guid id )
		{
			this.id = id;
		}

		public static readonly DeviceCapabilityId Empty = new DeviceCapabilityId( Guid.Empty );

		public static DeviceCapabilityId NewId()
		{
			return new DeviceCapabilityId( Guid.NewGuid() );
		}

		public override string ToString()
		{
			return id.ToString();
		}

		public override bool Equals( object obj )
		{
			// This returns false for null or for any other type, including a boxed Guid with the
			// same value.
			return obj is DeviceCapabilityId && id == ((DeviceCapabilityId)obj).id;
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		public static bool operator == ( DeviceCapabilityId id1, DeviceCapabilityId id2 )
		{
			return id1.id == id2.id;
		}

		public static bool operator !=( DeviceCapabilityId id1, DeviceCapabilityId id2 )
		{
			return id1.id != id2.id;
		}

		public bool Equals(DeviceCapabilityId other)
		{
			return other.id == this.id;
		}
	}

	[Serializable]
	public class DeviceCapabilityCollection : ReadOnlyCollection<DeviceCapabilityId>
	{
		public static readonly DeviceCapabilityCollection Empty = new DeviceCapabilityCollection( new DeviceCapabilityId[0] );
		/// <summary>
		/// ReadOnlyCollection wraps the given list without copying it, so later changes made
		/// through the caller's list show through this collection.
		/// </summary>
		public DeviceCapabilityCollection( IList<DeviceCapabilityId> capabilities  ) : base( capabilities )
		{

		}

		public bool HasCapability( DeviceCapabilityId capability )
		{
			return this.Contains( capability );
		}

		/// <summary>
		/// An empty array yields true. Each id costs one linear Contains scan.
		/// </summary>
		public bool HasCapabilities( DeviceCapabilityId[] capabilities )
		{
			foreach( DeviceCapabilityId capability in capabilities)
			{
				if( !this.Contains( capability ) )
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Combine all elements in two arrays where existing uuid appears in both (Set intersection)
		/// </summary>
		/// <param name="op1"></param>
		/// <param name="op2"></param>
		/// <returns></returns>
		public static DeviceCapabilityCollection Intersection(DeviceCapabilityCollection op1, DeviceCapabilityCollection op2)
		{
			// The flag marks ids from op1 that have not yet been emitted. Clearing it after the
			// first match keeps duplicates in op2 out of the result: op1 {A,B} and op2 {B,B,C}
			// give {B}.
			Dictionary<DeviceCapabilityId, bool> cap = new Dictionary<DeviceCapabilityId, bool>();
			foreach( DeviceCapabilityId c in op1)
			{
				cap[c] = true;
			}
			
			// The result keeps the order in which ids first appear in op2.
			IList<DeviceCapabilityId> intersect = new List<DeviceCapabilityId>();
			foreach( DeviceCapabilityId c2 in op2)
			{
				if( cap.ContainsKey( c2) && cap[c2])
				{
					intersect.Add(c2);
					cap[c2] = false;
				}
			}
			return new DeviceCapabilityCollection( intersect );
		}


		/// <summary>
		/// Combine all elements in two arrays (Set Union)
		/// </summary>
		/// <param name="op1"></param>
		/// <param name="op2"></param>
		/// <returns></returns>
		public static DeviceCapabilityCollection Unit(DeviceCapabilityCollection op1, DeviceCapabilityCollection op2)
		{
			// Using the dictionary keys removes duplicates, so each distinct id from either
			// operand appears once: {A,B} and {B,C} give A, B and C.
			Dictionary<DeviceCapabilityId, bool> uuids = new Dictionary<DeviceCapabilityId, bool>();
			foreach( DeviceCapabilityId u in op1)
			{
				uuids[u] = true;
			}
			foreach( DeviceCapabilityId u2 in op2)
			{
				uuids[u2] = true;
			}
			IList<DeviceCapabilityId> result = new List<DeviceCapabilityId>();
			foreach( DeviceCapabilityId u3 in uuids.Keys)
			{
				result.Add(u3);
			}
			return new DeviceCapabilityCollection( result );
		}

	}
}
