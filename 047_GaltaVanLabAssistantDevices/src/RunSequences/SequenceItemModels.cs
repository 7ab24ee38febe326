using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	#region Interfaces

	public interface IRunSequenceItem
	{
		/// <summary>
		/// Gets the sequence operands for this entry.
		/// It is possible that this property may return empty collections for some sequence entries.
		/// E.g. for a sequence start event, a 'run' event sequence entry would only have operands for output. 
		/// </summary>
		ReadOnlyCollection<IRunSequenceOperand> Operands
		{ get; }

		/// <summary>
		/// Gets or sets the <see cref="GaltaVan.LabAssistant.RunSequence">sequence</see> owning this item.
		/// </summary>
		RunSequence Sequence
		{ get; set; }

		/// <summary>
		/// Gets the item descriptor of the type of this sequence item.
		/// </summary>
		SequenceItemId Identifier
		{ get; }

		/// <summary>
		/// Gets an RTF formatted string that describes this item, when appropriate.
		/// It is mainly meant as a way to provide information about non-trivial sequence items.
		/// </summary>
		string RtfDescription
		{ get; }

		/// <summary>
		/// Used to perform a deep copy when cloning or copying sequences.
		/// </summary>
		/// <param name="createNewInstanceId">If true the returned item should have a new instance ID, otherwise its should have same instance ID as current item.</param>
		/// <returns>The deep copy of the object.</returns>
		IRunSequenceItem Clone( bool createNewInstanceId );

		ValidationErrors Validate( ISequenceOperandsProvider resolverProvider );

		ValidationErrors ValidateSettings( ISequenceOperandsProvider resolverProvider );

		SequenceItemSettings Settings { get; set; }

		/// <summary>
		/// Clone(false) keeps this id, while Clone(true) gives a new one.
		/// </summary>
		Guid InstanceId { get; }
	}

	public interface ISequenceEntryContainer
	{
		/// <summary>
		/// The sequence that owns this item.
		/// </summary>
		RunSequence Sequence
		{ get; }

		SequenceEntryCollection Entries
		{ get; }
	}

	/// <summary>
	/// Represents an operand in a sequence entry.
	/// This is used so sequence entries may refer to operands or run sequence itself, without actually including the operand or sequence.
	/// Sequence operands must be resolved before they may be used, by means of an <see cref="IOperandsResolver"/>.
	/// </summary>
	public interface IRunSequenceOperand : IEquatable<IRunSequenceOperand>
	{
		/// <summary>
		/// The full (long) name for this operand.
		/// </summary>
		string FullName
		{ get; }

		/// <summary>
		/// The short (abbreviated) name for this operand.
		/// </summary>
		string ShortName
		{ get; }
	}

	public interface IAction : IRunSequenceItem
	{
		bool ContentsEquals( IAction other );
	}

	public interface IActiveAction
	{
		bool IsCompleted { get; }

		TimeSpan? EstimatedTimeLeft { get; }

		string Status { get; }
	}

	public interface IActionExecutor
	{
		IActiveAction BeginPerformAction();
	}

	/// <summary>
	/// Interface for producing Sequence entry data.
	/// Normally <see cref="GaltaVan.RCom"></see> will be used to implement this interface within a device server, directly providing Sequence items from the device.
	/// </summary>
	public interface ISequenceActionFactory
	{
		/// <summary>
		/// Gets an array of available SequenceEntryDescription objects, describing the sequence entries available within this factory.
		/// </summary>
		/// <param name="sequenceOperands">An array of <see cref="IRunSequenceOperand"/> objects. These may be used to filter the entries so only entries that fit the specified operands are returned.</param> 
		SequenceItemDescription[] GetAvailableActions( IRunSequenceOperand[] sequenceOperands );

		/// <summary>
		/// Creates an <see cref="IAction"/> object based on the sequence entry ID.
		/// </summary>
		/// <param name="idAction">The identifier of the action to create.</param>
		/// <param name="sequenceOperands">An array of <see cref="IRunSequenceOperand"/> objects. These may be used to filter the entries so only  entries that fit the specified operands are returned.</param>
		/// <param name="defaultSettings">Default sequence entry settings.</param>
		IAction CreateAction( SequenceItemId idAction, IRunSequenceOperand[] sequenceOperands, SequenceItemSettings defaultSettings );

		/// <summary>
		/// Determines whether this object can create a sequence action for the specified identifier and operands.
		/// </summary>
		/// <param name="idAction">The identifier of the action.</param>
		/// <param name="sequenceOperands">An array of <see cref="IRunSequenceOperand"/> objects. These may be used to filter the entries so only  entries that fit the specified operands are returned.</param>
		bool CanCreateAction( SequenceItemId idAction, IRunSequenceOperand[] sequenceOperands );
	}

	public interface IConditionEvaluatorFactory
	{
		ISequenceConditionEvaluator CreateConditionEvaluator( ISequenceCondition conditon, ConditionEvaluatorContext context );
	}

	public interface ISequenceCondition : IRunSequenceItem
	{
		bool ContentsEquals( ISequenceCondition other );
	}

	public interface ISequenceConditionEvaluator : IDisposable
	{
		bool IsConditionMet();

		TimeSpan? EstimatedTimeUntilConditionMet { get; }

		/// <summary>
		/// Should provide a string that describes the current status for this condition, or null.
		/// For example that it is wainting for a tempeature or that it has waited x and should wait atleast y.
		/// </summary>
		string Status { get; }
	}

	/// <summary>
	/// Interface for producing sequence condition data.
	/// Normally <see cref="GaltaVan.RCom"></see> will be used to implement this interface within a device server, directly providing sequence condition items from the device.
	/// </summary>
	public interface ISequenceConditionFactory
	{
		/// <summary>
		/// Gets an array of available SequenceConditionDescription objects, describing the sequence conditions available within this factory.
		/// </summary> 
		/// <param name="sequenceOperands">An array of <see cref="IRunSequenceOperand"/> objects. These may be used to filter the conditions so only conditions that fit the specified operands are returned.</param> 
		SequenceItemDescription[] GetAvailableConditions( IRunSequenceOperand[] sequenceOperands );

		/// <summary>
		/// Creates an <see cref="ISequenceCondition"/> object based on the sequence condition ID.
		/// </summary>
		/// <param name="idCondition">The identifier of the condition to create.</param>
		/// <param name="sequenceOperands">An array of <see cref="IRunSequenceOperand"/> objects. These may be used to filter the conditions so only conditions that fit the specified operands are returned.</param>
		/// <param name="defaultSettings">Default sequence entry settings.</param>
		ISequenceCondition CreateCondition( SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands, SequenceItemSettings defaultSettings );

		/// <summary>
		/// Determines whether this object can create a sequence condition for the specified identifier and operands.
		/// </summary>
		/// <param name="idCondition">The identifier of the condition.</param>
		/// <param name="sequenceOperands">An array of <see cref="IRunSequenceOperand"/> objects. These may be used to filter the conditions so only  conditions that fit the specified operands are returned.</param>
		bool CanCreateCondition( SequenceItemId idCondition, IRunSequenceOperand[] sequenceOperands );
	}

	public interface ISequenceOperandsProvider
	{
		/// <summary>
		/// Gets an <see cref="GaltaVan.LabAssistant.IOperandsResolver"/> from this provider.
		/// The resolver must have been created by this provider previously.
		/// Typically a new empty resolver is created for each entry within the sequence, where entries may then register themselves with this resolver.
		/// </summary>
		IOperandsResolver GetResolver( Type resolverType );

		/// <summary>
		/// Gets the list of all operands available to this operand provider.
		/// </summary>
		IRunSequenceOperand[] GetAvailableOperands();

		/// <summary>
		/// Callers can compare this value to see if the operand list changed.
		/// </summary>
		int OperandsVersion { get; }
	}

	public interface IDeviceInterfaceResolver : IOperandsResolver
	{
		ValidationErrors ValidateDeviceInterfaces( DeviceInterfaceOperand[] sequenceEntries );

		DeviceInterface[] ResolveDeviceInterfaces( DeviceInterfaceOperand[] sequenceEntries, bool allowEmptyOperands );
	}

	public interface ISequenceExecutorFactory
	{
		SequenceExecutor CreateExecutor( ISequenceOperandsProvider operandsProvider, RunSequence sequence );
	}

	public interface IActionExecutorFactory
	{
		IActionExecutor CreateActionExecutor( IAction action, ISequenceOperandsProvider resolverProvider );
	}

	#endregion

	#region Enums and other structs
	/// <summary>
	/// Wraps a Guid; Empty uses Guid.Empty, and the string constructor throws if the text is not a
	/// Guid.
	/// </summary>
	[Serializable()]
	public struct SequenceId : IEquatable<SequenceId>
	{
		public static readonly SequenceId Empty = new SequenceId( Guid.Empty );

		private Guid id;

		public SequenceId( string idString )
		{
			this.id = new Guid( idString );
		}

		private SequenceId( Guid id )
		{
			this.id = id;
		}

		public static SequenceId NewId()
		{
			return new SequenceId( Guid.NewGuid() );
		}
		
		public override string ToString()
		{
			return id.ToString();
		}

		public override bool Equals( object obj )
		{
			return obj is SequenceId && ( ( (SequenceId)obj ).id == id );
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		public static bool operator==( SequenceId id1, SequenceId id2 )
		{
			return ( id1.id == id2.id );
		}

		public static bool operator!=( SequenceId id1, SequenceId id2 )
		{
			return ( id1.id != id2.id );
		}

		#region IEquatable<SequenceId> Members

		public bool Equals( SequenceId other )
		{
			return ( other.id == this.id );
		}

		#endregion
	}

	/// <summary>
	/// Flags: All is Wait | Repeat | If (1 + 2 + 4).
	/// </summary>
	[Flags()]
	public enum SequenceConditionUsage
	{
		Wait = 1,
		Repeat = 2,
		If = 4,
		All = 7,
		WaitForBeingMet = Wait,
		BranchIf = If
	}
	
	public enum SequenceEntryExecuteState
	{
		None = 0,
		/// <summary>
		/// The entry is currently executing with more enetries still to execute after this entry.
		/// </summary>
		Executing = 1,
		/// <summary>
		/// The entry is currently executing with no more enetries to execute after this entry.
		/// </summary>
		ExecutingLast = 2,
		/// <summary>
		/// The entry has finished executing as the first entry in the sequence.
		/// </summary>
		ExecutedFirst = 3,
		/// <summary>
		/// The entry has finished executing as the last entry in the sequence.
		/// </summary>
		ExecutedLast = 4,
		// The run sequence editor and executor name the states so: not reached yet; the current
		// step (inside a container: being read); done for good; done but may run again.
		NotReached = None, Execute = Executing, Read = ExecutingLast, Executed = ExecutedFirst, ReadOnly = ExecutedLast
	}

	public enum EventMonitorWaitType
	{
		WaitForAll = 0,
		WaitForAny = 1,
		WaitUntilAllConditionsAreMet = WaitForAll,
		WaitWhileAll = WaitForAll,
		WaitWhileAny = WaitForAny
	}

	public enum SequenceEntryType
	{
		Undefined,
		Action,
		WaitAnyCondition,
		WaitAllConditions,
		Repeat,
		EventMonitorWaitAny = WaitAnyCondition,
		EventMonitorWaitAll = WaitAllConditions
	}
	#endregion

	#region Helper classes

    /// <summary>
    /// Base for factories that filter sequence items by the capabilities that every given device
    /// operand shares.
    /// </summary>
    public abstract class DeviceSequenceItemFactory
    {
		private static readonly object staticSyncRoot = new object();
		/// <summary>
		/// Caches only the last operand array, compared by reference; the weak reference lets that
		/// array be collected.
		/// </summary>
		private static WeakReference weakCachedInterfaces;
		private static DeviceCapabilityCollection cachedCapabilities;

        /// <summary>
        /// Returns null if the array is null or if any element is not a device interface operand,
        /// so one mismatch rejects the whole set.
        /// </summary>
        protected static DeviceInterfaceOperand[] GetDeviceOperands(IRunSequenceOperand[] deviceOperands)
        {
            if (deviceOperands == null)
            {
                return null;
            }
            DeviceInterfaceOperand[] resultOperands = new DeviceInterfaceOperand[deviceOperands.Length];

            for (int i = 0; i < resultOperands.Length; i++)
            {
                if (deviceOperands[i] is DeviceInterfaceOperand)
                {
                    resultOperands[i] = (DeviceInterfaceOperand)deviceOperands[i];
                }
                else
                {
                    return null;
                }
            }

            return resultOperands;
        }

		protected static DeviceCapabilityCollection GetCapabilities(IRunSequenceOperand[] deviceOperands)
		{
			lock(staticSyncRoot)
			{
				if (weakCachedInterfaces != null)
				{
					IRunSequenceOperand[] cachedInterfaces = weakCachedInterfaces.Target as IRunSequenceOperand[];
					// Only the same array instance hits the cache, not an equal copy.
					if (deviceOperands == cachedInterfaces)
					{
						return cachedCapabilities;
					}
				}
			}

			// This work runs outside the lock, so two threads can both compute, and the last to
			// finish replaces the cache.
			List<DeviceCapabilityId> capabilities = new List<DeviceCapabilityId>();

			for (int i = 0; i < deviceOperands.Length; i++)
			{
				DeviceCapabilityCollection deviceCapabilities = null;

				ConcreteDeviceInterfaceOperand concreteDevice = deviceOperands[i] as ConcreteDeviceInterfaceOperand;

				if (concreteDevice != null)
				{
					if (concreteDevice.DeviceInterface != null)
					{
						deviceCapabilities = concreteDevice.DeviceInterface.Capabilities;
					}
				}
				else
				{
					AbstractDeviceInterfaceOperand abstractOperand = deviceOperands[i] as AbstractDeviceInterfaceOperand;
					
					if (abstractOperand != null)
					{
						deviceCapabilities = DeviceCapabilitiesManager.GetCapabilities(abstractOperand.IdDeviceInterfaceType, true);
					}
				}

				// Any operand whose capabilities are unknown leaves the shared set empty.
				if (deviceCapabilities == null)
				{
					// We don't have any capabilities...
					capabilities.Clear();
					break;
				}
				else
				{
					if (i == 0)
					{
						// Add all capabilities in the first device.
						capabilities.AddRange(deviceCapabilities);

					}
					else
					{
						// For all other devices only keep the capabilities
						// available in all devices.
						for (int j = capabilities.Count; --j >= 0; ) // backwards traversal
						{
							DeviceCapabilityId capability = capabilities[j];

							if (deviceCapabilities.IndexOf(capability) < 0)
							{
								capabilities.RemoveAt(j);
							}
						}

					}
				}

			}

			lock(staticSyncRoot)
			{
				weakCachedInterfaces = new WeakReference(deviceOperands);
				cachedCapabilities = new DeviceCapabilityCollection(capabilities);
				return cachedCapabilities;
			}
		}

		/// <summary>
		/// A null operand list counts as having every capability.
		/// </summary>
		protected static bool HasCapability(IRunSequenceOperand[] deviceOperands, DeviceCapabilityId capability)
		{
			if(deviceOperands == null)
			{
				return true;
			}

			// An empty array reaches here and yields an empty capability set, so the answer is
			// false.
			DeviceCapabilityCollection commonCapabilities = GetCapabilities(deviceOperands);

			return commonCapabilities.HasCapability(capability);
		}
    }

	#endregion
}
